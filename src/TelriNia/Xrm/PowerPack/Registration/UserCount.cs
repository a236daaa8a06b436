/*
 * Builds a semicolon-separated text holding a UTC timestamp, the feature code, the organization
 * id, the organization unique name and the active user count. It encodes that text as UTF-16 and
 * encrypts it block by block with a fixed RSA public key using PKCS#1 padding. The cipher blocks
 * are joined and returned as Base64.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using TelriNia.Xrm.PowerPack.RegistrationService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
   public class UserCount
   {
      public UserCount() { }

      /// <summary>
      /// The false flag marks these as public key parameters built from a Base64 modulus and
      /// exponent; with only this key the class can encrypt but not decrypt.
      /// </summary>
      private static readonly RsaKeyParameters _rsaKeyParameters = new RsaKeyParameters(false,
      new BigInteger(1, Convert.FromBase64String("2YYSNTaxawYdf+Vb30849uexbHiXAGwyTzdPVfGfDLT6GArd0lzVgW4vx39GGx8rSTVJQ0cEMHZnmWEZfKrgb9+5eyXE6kManqeU7k61dHvB9V2BLwSbdcudLUzwCGb52TAA+FZEK9ENoyZUzfEK723J9YO1Qz4QGvIWhzd2SpE=")),
      new BigInteger(1, Convert.FromBase64String("AQAB")));

      /// <summary>
      /// Uses RSA to encrypt the active use count 
      /// </summary>
      public static string GetEncryptedCount(OrgFeatureInfo ofinfo, IOrganizationService svcAdmin)
      {
         // Semicolons separate the fields, so they are stripped from the organization name. The
         // feature code is not filtered.
         var filteredOrgName = ofinfo.UniqueOrgName.Replace(";", "");
         var dateText = DateTime.UtcNow.ToBinary().ToString() +
                        ";" +
                        ofinfo.FeatureCode +
                        ";" +
                        ofinfo.OrgId.ToString() +
                        ";" +
                        filteredOrgName +
                        ";" +
                        GetCount(svcAdmin).ToString();


         // UnicodeEncoding uses two bytes per character, so a 60-character text gives 120 plain
         // bytes.
         byte[] plain = new UnicodeEncoding().GetBytes(dateText);

         var eng = new Pkcs1Encoding(new RsaEngine());
         eng.Init(true, _rsaKeyParameters);

         var blockSize = eng.GetInputBlockSize();
         var outputBlockSize = eng.GetOutputBlockSize();

         List<byte> encrypted = new List<byte>();


         // For example, with an input block size of 100 and 250 plain bytes, chunks of 100, 100
         // and 50 bytes are encrypted. The result is three output blocks whose size is fixed by
         // the key.
         for (int chunkPosition = 0; chunkPosition < plain.Length;)
         {
            var chunkSize = Math.Min(blockSize, plain.Length - chunkPosition);
            var cipher = eng.ProcessBlock(plain, chunkPosition, chunkSize);
            if (cipher.Length != outputBlockSize)
            {
               throw new Exception("cipher.Length != outputBlockSize");
            }
            encrypted.AddRange(cipher);
            chunkPosition += blockSize;
         }

         return Convert.ToBase64String(encrypted.ToArray());
      }

      public static int GetCount(IOrganizationService svcAdmin)
      {
         var orgResponse = (RetrieveOrganizationResourcesResponse)svcAdmin.Execute(new RetrieveOrganizationResourcesRequest());
         return orgResponse.OrganizationResources.CurrentNumberOfActiveUsers;
      }
   }
}
