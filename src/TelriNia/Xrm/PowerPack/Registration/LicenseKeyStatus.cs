/*
 * Decides whether an organization holds a valid, unexpired license key for a feature and records
 * the outcome as REGISTERED, NOT-REGISTERED or EXPIRED, or as a failure with an error message. A
 * key is base64 text holding an expiration date and an RSA signature. It verifies only if the
 * signature, opened with the built-in public key, equals the SHA-512 hash of the organization id,
 * that expiration date, the feature code and the organization name. LicenseKeyStatus constructors
 * store their inputs and then run GetStatus. GetStatus serializes checks through a static lock,
 * and a thread that had to wait copies the stored result. DetermineStatus trusts a positive result
 * for ten minutes; otherwise it checks the stored key and then a key fetched from a caller or from
 * a stored JSON response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using System.Threading;

namespace TelriNia.Xrm.PowerPack.Registration
{
	/// <summary>
	/// Thrown by ConfirmRegistration, carrying StatusMessage as its message.
	/// </summary>
	public class NoCurrentRegistrationException : Exception
	{
		public NoCurrentRegistrationException(string strMessage) : base(strMessage)
		{ }
	}

	/// <summary>
	/// The data the signature covers. It is rebuilt at validation time from the caller's
	/// organization values and the key's expiration date, so a key verifies only for the
	/// organization and feature it was signed for.
	/// </summary>
	public class LicenseInfo
	{
		private Guid m_guidOrgId;
		public Guid OrgId
		{ get { return m_guidOrgId; } set { m_guidOrgId = value; } }

		private string m_strOrgUniqueName;
		public string OrgUniqueName
		{ get { return m_strOrgUniqueName; } set { m_strOrgUniqueName = value; } }

		private string m_strFeatureCode;
		public string FeatureCode
		{ get { return m_strFeatureCode; } set { m_strFeatureCode = value; } }

		private DateTime m_dtExpirationDate;
		public DateTime ExpirationDate
		{ get { return m_dtExpirationDate; } set { m_dtExpirationDate = value; } }

		/// <summary>
		/// Layout: 16 bytes of the Guid, then 8 bytes of ExpirationDate.ToBinary in BitConverter
		/// byte order, then UTF-16 little-endian bytes of "FeatureCode:OrgUniqueName". For feature
		/// "PC" and org "org1" the text is "PC:org1", giving 14 bytes and 38 in all. Any change to
		/// this order or encoding stops every issued key from verifying.
		/// </summary>
		public byte[] ToByteArray()
		{
			List<byte> list = new List<byte>();
			list.AddRange(OrgId.ToByteArray());
			list.AddRange(BitConverter.GetBytes(ExpirationDate.ToBinary()));
			UnicodeEncoding encoding = new UnicodeEncoding();
			list.AddRange(encoding.GetBytes(FeatureCode + ":" + OrgUniqueName));
			return list.ToArray();
		}
	}

	/// <summary>
	/// The key's transport form: 8 bytes of expiration followed by the signature bytes,
	/// base64-encoded in KeyString.
	/// </summary>
	public class LicenseKey
	{
		public LicenseKey()
		{ }

		public LicenseKey(string strKey)
		{
			this.ParseByteArray(Convert.FromBase64String(strKey));
		}

		private DateTime m_dtExpirationDate;
		public DateTime ExpirationDate
		{ get { return m_dtExpirationDate; } set { m_dtExpirationDate = value; } }

		private byte[] m_abytSignature;
		public byte[] Signature
		{ get { return m_abytSignature; } set { m_abytSignature = value; } }

		public string KeyString
		{ get { return Convert.ToBase64String(this.ToByteArray()); } set { ParseByteArray(Convert.FromBase64String(value)); } }

		public byte[] ToByteArray()
		{
			List<byte> list = new List<byte>();
			DateTime dtExpiration = this.ExpirationDate;
			list.AddRange(BitConverter.GetBytes(dtExpiration.ToBinary()));
			list.AddRange(this.Signature);
			return list.ToArray();
		}

		/// <summary>
		/// Reads the first 8 bytes as the expiration and treats the rest as the signature. For
		/// example, 264 bytes give a 256-byte signature. Input shorter than 8 bytes makes
		/// BitConverter.ToInt64 throw.
		/// </summary>
		public void ParseByteArray(byte[] bytes)
		{
			this.ExpirationDate = DateTime.FromBinary(BitConverter.ToInt64(bytes, 0));
			this.Signature = new byte[bytes.Length - 8];
			Array.Copy(bytes, 8, this.Signature, 0, bytes.Length - 8);
		}
	}

	/// <summary>
	/// Only Success, Status and ErrorMessage are serialized. Their setters are empty, so
	/// deserializing into this type leaves the fields unset.
	/// </summary>
	[DataContract]
	public class LicenseKeyStatus
	{
		protected bool m_bSuccess;
		protected string m_strStatus;
		protected string m_strErrorMessage;
		protected string m_strLicenseKey;
		protected ConfigEntityInfo m_ceinfoLicenseKey;
		protected string m_strFeatureCode;
		protected IPluginExecutionContext m_ctxt;
		protected Guid m_idOrg = Guid.Empty;
		protected string m_strUniqueOrgName;
		protected IOrganizationService m_svc;
		private IGetLicenseKeyFromCloud m_licenseKeyCaller;

		/// <summary>
		/// Status takes one of these values whenever Success is true; after a caught failure it is
		/// null.
		/// </summary>
		public static readonly string REGISTERED = "REGISTERED";
		public static readonly string NOTREGISTERED = "NOT-REGISTERED";
		public static readonly string EXPIRED = "EXPIRED";

		/// <summary>
		/// Shared by every instance in the process. The lock serializes status checks, and the last
		/// result lets waiting threads reuse a finished check.
		/// </summary>
		protected static object s_objDetermineStatusLock = new object();
		protected static LicenseKeyStatus s_lksLastResult = null;

		/// <summary>
		/// Public RSA key used only to open signatures. BigInteger(1, bytes) reads the bytes as an
		/// unsigned big-endian number.
		/// </summary>
		private static readonly RsaKeyParameters m_rsaParams = new RsaKeyParameters(
					false,
					new BigInteger(1, Convert.FromBase64String("PublicModulusPlaceholder")),
					new BigInteger(1, Convert.FromBase64String("PublicKeyExponentPlaceholder")));

		/// <summary>
		/// Each constructor computes the status at once, so Success, Status and ErrorMessage are
		/// ready after construction.
		/// </summary>
		public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr)
		{
			SetInternalVariables(ceinfoLicenseKey, strFeatureCode, pvdr, null);
			GetStatus();
		}

		public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
		{
			SetInternalVariables(ceinfoLicenseKey, strFeatureCode, idOrg, strUniqueOrgName, svc);
			GetStatus();
		}

		public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller)
		{
			SetInternalVariables(ceinfoLicenseKey, strFeatureCode, pvdr, caller);
			GetStatus();
		}

		/// <summary>
		/// Throws unless the check succeeded with REGISTERED. The exception text comes from
		/// StatusMessage, so a failure reports its error message.
		/// </summary>
		public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr)
		{
			LicenseKeyStatus licensekeystatus = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, pvdr);

			if (!licensekeystatus.CurrentRegistrationConfirmed)
				throw new NoCurrentRegistrationException(licensekeystatus.StatusMessage);
		}

		public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
		{
			LicenseKeyStatus licensekeystatus = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, idOrg, strUniqueOrgName, svc);

			if (!licensekeystatus.CurrentRegistrationConfirmed)
				throw new NoCurrentRegistrationException(licensekeystatus.StatusMessage);
		}

		public static DateTime ValidateKeyGetExpirationDate(string strLicenseKey, Guid idOrg, string strUniqueOrgName, string strFeatureCode)
		{
			return LicenseKeyStatus.ValidateKeyGetExpirationDateBouncyCastle(strLicenseKey, idOrg, strUniqueOrgName, strFeatureCode);
		}

		[DataMember]
		public bool Success
		{
			get { return m_bSuccess; }
			set { }
		}

		[DataMember]
		public string Status
		{
			get { return m_strStatus; }
			set { }
		}

		[DataMember]
		public string ErrorMessage
		{
			get { return m_strErrorMessage; }
			set { }
		}

		public bool CurrentRegistrationConfirmed
		{
			get
			{
				if (Success)
					return Status == REGISTERED;

				return false;
			}
		}

		/// <summary>
		/// User-facing text. It is null for REGISTERED, and also for any other status when Success
		/// is true.
		/// </summary>
		public string StatusMessage
		{
			get
			{
				if (!this.Success)
				{
					return this.ErrorMessage;
				}
				if (this.Status == LicenseKeyStatus.NOTREGISTERED)
				{
					return "No valid license key found. Please go to the Power Pack Settings (see top of the left nav area) and enter a valid license key.";
				}
				if (this.Status == LicenseKeyStatus.EXPIRED)
				{
					return "The license has expired. Please go to the Power Pack Settings (see top of the left nav area) and enter a valid license key.";
				}
				return null;
			}
		}

		public string ToJSONString()
		{
			using (MemoryStream mm = new MemoryStream())
			{
				DataContractJsonSerializer ser = new DataContractJsonSerializer(this.GetType());
				ser.WriteObject(mm, this);
				mm.Position = 0;

				using (StreamReader reader = new StreamReader(mm))
					return reader.ReadToEnd();
			}
		}
		/// <summary>
		/// Writes the default name "License Key" into the passed ConfigEntityInfo when it has none,
		/// so the caller sees the change. CreateOrganizationService(null) makes a service that runs
		/// as the system user.
		/// </summary>
		protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller)
		{
			this.m_ceinfoLicenseKey = ceinfoLicenseKey;
			if (this.m_ceinfoLicenseKey.NameFieldValue == null)
				this.m_ceinfoLicenseKey.NameFieldValue = "License Key";
			this.m_strFeatureCode = strFeatureCode;

			IOrganizationServiceFactory servicefactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
			IPluginExecutionContext ctxt = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
			this.m_idOrg = ctxt.OrganizationId;
			this.m_strUniqueOrgName = ctxt.OrganizationName;
			this.m_svc = servicefactory.CreateOrganizationService(null);
			this.LicenseKeyCaller = caller;
		}

		/// <summary>
		/// Neither defaults the name value nor sets a caller, so a later key refresh reads the
		/// extension record.
		/// </summary>
		protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
		{
			this.m_ceinfoLicenseKey = ceinfoLicenseKey;
			this.m_strFeatureCode = strFeatureCode;
			this.m_idOrg = idOrg;
			this.m_strUniqueOrgName = strUniqueOrgName;
			this.m_svc = svc;
			this.LicenseKeyCaller = null;
		}

		/// <summary>
		/// TryEnter returns at once. A thread that finds the lock taken blocks in Enter and
		/// afterwards copies the stored result instead of checking again. The finally block
		/// releases the lock only if this thread acquired it.
		/// </summary>
		protected void GetStatus()
		{
			bool bTaggedLock = false;
			try
			{
				System.Threading.Monitor.TryEnter(s_objDetermineStatusLock, ref bTaggedLock);

				if (bTaggedLock == true)
				{
					// This thread owns the lock, go ahead and check things out.
					DetermineStatus();
					// Store the result for other threads to use.
					LicenseKeyStatus.s_lksLastResult = this;
				}
				else
				{
					System.Threading.Monitor.Enter(s_objDetermineStatusLock, ref bTaggedLock);

					if (bTaggedLock == true)
					{
						// Other threads waited and got the lock, maybe the first thread stored the result.
						if (LicenseKeyStatus.s_lksLastResult != null)
						{
							// The result belongs to whichever instance stored last. It is stored
							// even when that check failed.
							m_bSuccess = LicenseKeyStatus.s_lksLastResult.Success;
							m_strStatus = LicenseKeyStatus.s_lksLastResult.Status;
							m_strErrorMessage = LicenseKeyStatus.s_lksLastResult.ErrorMessage;
						}
						else
						{
							//Should only happen on a failure in the first thread.
							DetermineStatus();
							LicenseKeyStatus.s_lksLastResult = this;
						}
					}
					else
					{
						// Could not obtain the lock.
						this.m_bSuccess = false;
						this.m_strErrorMessage = "Failed to obtain thread lock waiting for license check.";
					}
				}
			}
			finally
			{
				if (bTaggedLock)
					System.Threading.Monitor.Exit(s_objDetermineStatusLock);
			}
		}

		/// <summary>
		/// A positive result within the trust window skips every lookup, and the key is then not
		/// loaded. Otherwise the stored key is checked first. A fetched key is used only when the
		/// stored one is not REGISTERED. Exceptions from fetching are not caught here and propagate
		/// out of the constructor.
		/// </summary>
		protected void DetermineStatus()
		{
			if (HadRecentPositiveResult())
			{
				m_bSuccess = true;
				m_strStatus = REGISTERED;
				return;
			}

			// 1st path - check the current license.
			CheckLicenseKey(null);

			if (this.Status == LicenseKeyStatus.REGISTERED)
			{
				SetLastPositiveResult();
				return;
			}
			else
			{
				// 2nd path - check for updated key.
				string key = UpdateLicenseKeyFromCloud();
				// A fetched key equal to the stored one is not checked again. When no key was
				// stored, m_strLicenseKey is null and any non-null key is checked.
				if (key != null && key != m_strLicenseKey)
					CheckLicenseKey(key);
			}

			// We got a new registered key.
			if (m_strStatus == REGISTERED)
				SetLastPositiveResult();
		}

		/// <summary>
		/// A null argument means the key is read from storage. Any exception is turned into Success
		/// false, the exception message and a null Status.
		/// </summary>
		protected void CheckLicenseKey(string strLicenseKey)
		{
			try
			{
				// If no license key passed in, get it from storage
				if (strLicenseKey == null)
				{
					QueryExpression queryLicenseKey = new QueryExpression(m_ceinfoLicenseKey.EntityName);
					queryLicenseKey.ColumnSet = new ColumnSet(m_ceinfoLicenseKey.ValueField);
					queryLicenseKey.Criteria.AddCondition(new ConditionExpression(m_ceinfoLicenseKey.NameField, ConditionOperator.Equal, m_ceinfoLicenseKey.NameFieldValue));
					// Newest record first; only that one supplies the key.
					queryLicenseKey.AddOrder("modifiedon", OrderType.Descending);

					EntityCollection ec = m_svc.RetrieveMultiple(queryLicenseKey);

					// A missing record or missing value is a normal NOT-REGISTERED result, not a
					// failure.
					if (ec.Entities.Count == 0 || !ec.Entities[0].Contains(m_ceinfoLicenseKey.ValueField))
					{
						// No current license key.
						m_bSuccess = true;
						m_strStatus = NOTREGISTERED;
						return;
					}

					m_strLicenseKey = ec.Entities[0].GetAttributeValue<string>(m_ceinfoLicenseKey.ValueField);

					if (m_strLicenseKey == null)
					{
						m_bSuccess = true;
						m_strStatus = NOTREGISTERED;
						return;
					}

					// If more than one license key, delete the rest, for tidiness
					for (int i = 1; i < ec.Entities.Count; i++)
					{
						try
						{
							m_svc.Delete(m_ceinfoLicenseKey.EntityName, ec.Entities[i].Id);
						}
						catch (Exception)
						{
							// Don't worry if we can't delete.
						}
					}
				}
				else
				{
					// Use the key passed in, don't require the key to be stored.
					this.m_strLicenseKey = strLicenseKey;
				}

				// Validate current key
				DateTime dtExpiration = ValidateKeyGetExpirationDateBouncyCastle();

				// Valid
				m_bSuccess = true;
				// CompareTo greater than -1 means expiration is at or after now, so a key expiring
				// this very tick still counts as registered.
				m_strStatus = (dtExpiration.CompareTo(DateTime.UtcNow) > -1) ? REGISTERED : EXPIRED;
			}
			catch (Exception ex)
			{
				m_bSuccess = false;
				m_strErrorMessage = ex.Message;
				m_strStatus = null;
			}

			return;
		}

		protected DateTime ValidateKeyGetExpirationDateBouncyCastle()
		{
			return ValidateKeyGetExpirationDateBouncyCastle(this.m_strLicenseKey, this.m_idOrg, this.m_strUniqueOrgName, this.m_strFeatureCode);
		}

		/// <summary>
		/// Throws on bad base64, on padding that fails to decode and on hash mismatch. The returned
		/// date is read from the key, but it is also part of the hashed data, so changing it breaks
		/// the match.
		/// </summary>
		protected static DateTime ValidateKeyGetExpirationDateBouncyCastle(string strLicenseKey, Guid idOrg, string strUniqueOrgName, string strFeatureCode)
		{
			LicenseKey licensekeyInfo = new LicenseKey(strLicenseKey);
			LicenseInfo licenseInfo = new LicenseInfo { OrgId = idOrg, OrgUniqueName = strUniqueOrgName, FeatureCode = strFeatureCode, ExpirationDate = licensekeyInfo.ExpirationDate };

			// Convert license info to byte array
			byte[] licenseInfoByteArray = licenseInfo.ToByteArray();

			// Create hash from byte array
			byte[] dataBytes = licenseInfoByteArray;
			// SHA-512 yields 64 bytes.
			Sha512Digest digest = new Sha512Digest();
			digest.BlockUpdate(dataBytes, 0, dataBytes.Length);
			byte[] hash = new byte[digest.GetDigestSize()];
			int hashSize = digest.DoFinal(hash, 0);

			// Decode license key -- decryption using RSA
			// first, set up key parameters
			RsaKeyParameters rsaKeyParams = m_rsaParams;

			// then, create RSA engine and pad-1 appropriately
			Pkcs1Encoding pad1 = new Pkcs1Encoding(new RsaEngine());
			// Initializes for decryption with the public key, which recovers the block signed with
			// the matching private key.
			pad1.Init(false, rsaKeyParams);

			// then decrypt the signature.
			byte[] decryptedSignature = pad1.ProcessBlock(licensekeyInfo.Signature, 0, licensekeyInfo.Signature.Length);

			// Compare hash
			if (!LicenseKeyStatus.DigestsAreEqual(hash, decryptedSignature))
				throw new Exception("Signature hash doesn't match");

			return licensekeyInfo.ExpirationDate;
		}

		/// <summary>
		/// Compares right-aligned. If the decrypted block is n bytes shorter, the first n hash
		/// bytes must be zero. For example, with 64 and 63 bytes, hash[0] must be 0 and hash[i] is
		/// matched to decrypted[i-1]. If the block is longer, only its last 64 bytes are compared.
		/// </summary>
		protected static bool DigestsAreEqual(byte[] abytDigest, byte[] abytDecryptedSignature)
		{
			// Compare hash
			int sizeDifference = abytDigest.Length - abytDecryptedSignature.Length;

			for (int i = 0; i < abytDigest.Length; i++)
			{
				if (i < sizeDifference)
				{
					if (abytDigest[i] != 0)
						 return false;
				}
				else
				{
					if (abytDigest[i] != abytDecryptedSignature[i - sizeDifference])
						 return false;
				}
			}

			return true;
		}

		/// <summary>
		/// When set, key refreshes go through this caller instead of the extension record.
		/// </summary>
		public IGetLicenseKeyFromCloud LicenseKeyCaller
		{
			get { return this.m_licenseKeyCaller; }
			set { this.m_licenseKeyCaller = value; }
		}

		protected string UpdateLicenseKeyFromCloud()
		{
			if (LicenseKeyCaller != null)
			{
				// The fetched key is saved before it is validated and is returned even if null.
				string strNewKey = LicenseKeyCaller.CloudCallGetLicenseKey();
				LicenseKeyCaller.SaveLicenseKey(strNewKey);
				return strNewKey;
			}
			else
			{
				return UpdateKeyFromPOExtension();
			}
		}

		/// <summary>
		/// Fall back to the extension's stored response if no license key caller is available.
		/// </summary>
		/// <returns>New license key if it works.</returns>
		protected string UpdateKeyFromPOExtension()
		{
			// Looks up the record by name "License-Key" and a fixed value. Anything other than
			// exactly one match throws.
			QueryExpression queryLicenseKey = new QueryExpression(m_ceinfoLicenseKey.EntityName);
			queryLicenseKey.ColumnSet = new ColumnSet(m_ceinfoLicenseKey.ValueField);
			queryLicenseKey.Criteria.AddCondition(new ConditionExpression(m_ceinfoLicenseKey.NameField, ConditionOperator.Equal, "License-Key"));
			queryLicenseKey.Criteria.AddCondition(new ConditionExpression(m_ceinfoLicenseKey.ValueField, ConditionOperator.Equal, "LICENSE_KEY_VALUE_PLACEHOLDER"));

			EntityCollection ec = m_svc.RetrieveMultiple(queryLicenseKey);

			if (ec.Entities.Count != 1)
				throw new Exception("Unexpected result getting license key from extension, expected exactly 1, got " + ec.Entities.Count + ".");

			Entity extensionLicenseEntity = ec.Entities[0];

			if (!extensionLicenseEntity.Contains(m_ceinfoLicenseKey.ValueField))
				throw new Exception("Unexpected error: the License-Key configuration must contain a response.");

			// The stored value is read as UpdateKeyResponse JSON. An unsuccessful response throws
			// with its message. A successful one returns LicenseKey, which may be null, in which
			// case DetermineStatus checks nothing more.
			UpdateKeyResponse response = UpdateKeyResponse.DeserializeJSON(extensionLicenseEntity.GetAttributeValue<string>(m_ceinfoLicenseKey.ValueField));

			if (!response.Success)
				throw new Exception("Response from the license key generator: " + response.ErrorMessage);

			return response.LicenseKey;
		}

		/// <summary>
		/// Ten-minute trust window. The timestamp is static, so one positive result is trusted by
		/// every instance in the process, whatever its organization or feature. Starting at
		/// MinValue makes the first check always false.
		/// </summary>
		protected static readonly TimeSpan s_tsTrustLastPositiveResult = new TimeSpan(0, 10, 00);
		protected static DateTime s_dtLastPositiveResult = DateTime.MinValue;
		protected static Object s_objLockLastPosResult = new Object();

		/// <summary>
		/// Uses local time, the same clock as SetLastPositiveResult.
		/// </summary>
		protected static bool HadRecentPositiveResult()
		{
			bool bResult;

			lock (s_objLockLastPosResult)
			{
				DateTime dtNow = DateTime.Now;
				TimeSpan tsPositiveResult = dtNow.Subtract(s_dtLastPositiveResult);

				bResult = (tsPositiveResult < s_tsTrustLastPositiveResult);
			}

			return bResult;
		}

		protected static void SetLastPositiveResult()
		{
			lock (s_objLockLastPosResult)
			{
				s_dtLastPositiveResult = DateTime.Now;
			}
		}
	}

	/// <summary>
	/// Shape of the JSON kept in the extension record; member names match the property names.
	/// </summary>
	[DataContract]
	public class UpdateKeyResponse
	{
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string ErrorMessage { get; set; }
		[DataMember]
		public string LicenseKey { get; set; }

		/// <summary>
		/// Decodes the text as UTF-8. Malformed JSON makes ReadObject throw, and null input makes
		/// GetBytes throw.
		/// </summary>
		public static UpdateKeyResponse DeserializeJSON(String strJSON)
		{
			UpdateKeyResponse response;
			using (MemoryStream mmStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(strJSON)))
			{
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(UpdateKeyResponse));
				response = (UpdateKeyResponse)ser.ReadObject(mmStream);
			}
			return response;
		}
	}
}
