using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.RegistrationService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TelriNia.Xrm.Common
{
   [DataContract]
   public abstract class POExtension
   {
      /// <summary>
      /// The interface via which the Remote PowerPacks will invoke an implementing POExtension.
      /// </summary>
      /// <param name="strParams">Serialized string of input parameters</param>
      /// <param name="pvdr">The service provider</param>
      /// <param name="svc">An OrganizationService belonging to the plugin; the credential is that of the calling user</param>
      /// <returns>The serialized result</returns>
      public abstract string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc);
      
      /// <summary>
      /// Turns "a=1&amp;b=2" into a dictionary. A null input, or a pair without '=', throws. A
      /// duplicate key makes ToDictionary throw. Any text after a second '=' in a pair is dropped.
      /// </summary>
      protected static Dictionary<string, string> ParseInput(string strParams)
      {
         var keyValPair = strParams.Split('&');
         return keyValPair
                  .Select(c => c.Split('='))
                  .ToDictionary(c => c[0], c => c[1]);
      }

      protected string ToJSONString()
      {
         // The serializer writes every DataMember of the runtime type, so derived classes must
         // carry [DataContract].
         var ms = new MemoryStream();
         var ser = new DataContractJsonSerializer(GetType());

         ser.WriteObject(ms, this);
         // Rewinding is needed, or the reader starts at the end of the stream and returns an empty
         // string.
         ms.Position = 0;

         return new StreamReader(ms).ReadToEnd();
      }

      public static string ReportError(string strMessage)
      {
         // Angle brackets are escaped before the <br/> tags are inserted, so the inserted tags
         // survive as markup. A null message throws.
         strMessage = strMessage.Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r\n", "<br/>");
         return "<div style=\"color: red; font-weight: bold; text-align: center;\">ERROR: " + strMessage + "</div>";
      }
   }
}
