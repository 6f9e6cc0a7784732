using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Security.Principal;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro.Authentication.UserCredentialServices.Tracing;
using Obrotro_Authentication_HdxCredentialSelector_Sdk;
using System.Runtime.InteropServices.ComTypes;


// Notes:
// In CredentialData,
//	- the first character identifies the server. 
//		- This character is "A" for NAME0, "B" for NAME1 and "C" for NAME2 and so on
//	- the remainder of the cookie is the credential handle obtained from ObrotroAuthManager::GenerateAssertion 
// e.g. CredentialData =
//		"Auxxx..."	-- Identifies the first FAS
//		"Bxxx..."	-- Identifies the second FAS
//      "APqF16..." Identifies the first FAS and ObrotroAuthManager::GenerateAssertion returned PqF16


namespace Obrotro.Authentication.IdentityAssertion
{
	using static Obrotro.Authentication.UserCredentialServices.Tracing.SecurityLoggingBase<CdfModule>;

	/// <summary>
	///   Main interface object for IAS.
	/// </summary>
	[Guid("25349F35-6E8B-4271-993E-464BC4036BBB")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class HdxCredentialSelector : IHdxCredentialSelector, IHdxCertificateLogon
	{
		// The maximum allowed time (in seconds) for any given call to the methods defined in this
		// class.  This limit should be no more than approx. 90% of the Host's client-to-server
		// timeout in seconds.  This way, we can exit our processing
		// and free up resources normally before any client connection time out.
		private const int DefaultTimeoutSeconds = 30;

		private string _credentialData;
		private string _cookie;
		private FederatedAuthenticationServer _ucsAddress;
		private bool _eventLoggedCertificate;

		// Constants -- from tsec.h
		private const int TokenSessionId         = 12;       // from TOKEN_INFORMATION_CLASS
	
		// Caller identification
		[DllImport("ole32.dll")]
		private static extern int CoImpersonateClient();
		[DllImport("ole32.dll")]
		private static extern int CoRevertToSelf();
		[DllImport("advapi32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)] 
		private static extern bool GetTokenInformation(IntPtr TokenHandle, int TokenInformationClass, IntPtr TokenInformation, int TokenInformationLength, out int ReturnLength);

		// Locally cached state
		private readonly object _stateLock = new object();


		/// <summary>
		/// Constructor
		/// </summary>
		public HdxCredentialSelector()
		{
			TraceInformation("HdxCredentialSelector::HdxCredentialSelector()");
			// A COM object cannot be created by a caller that fails the check, because the
			// constructor throws.
			CheckCaller(false);
		}
		
		/// <summary>
		/// Called by Host when a Java ICA session is setup, and Pass Through Active Directory logon is required for that remote session
		/// </summary>
		/// <param name="username">short form username</param>
		/// <param name="domain">short form domain</param>
		/// <param name="credentialData">unused; or, cookie from GenerateAssertion</param>
		/// <param name="credentialUsageScenario">Unused</param>
		/// <exception cref="COMException">E_FAIL</exception>
		public void Initialize(string username, string domain, string credentialData, int credentialUsageScenario)
		{
			TraceInformation("HdxCredentialSelector::Initialize() [username: {0}][Domain: {1}][credentialUsageScenario:{2}]", username, domain, credentialUsageScenario);
			CheckCaller(false);
			RunWithTimeout(() => ProcessCredentialData(credentialData));
		}


		/// <summary>
		/// Called by Host when Identity Assertion logon is required for that remote session
		/// </summary>
		/// <param name="hdxCertificateReference">
		///  either: empty/null; e.g. in the case where the Controller already has a reference to the certificate 
        ///  or: CredentialGetSerialization from the same Obrotro_HdxPasswordLogonSdk assembly
        ///  or: a raw cookie provided by GenerateAssertion, prefixed with 'A','B' etc indicating which FAS to talk to
		///  See: CredentialData below
		/// </param>
		/// <exception cref="COMException">E_FAIL</exception>
		public void Initialize(string hdxCertificateReference)
		{
			TraceInformation("HdxCredentialSelector::Initialize [hdxCertificateReference: XXX]");
			// Unlike the other Initialize, this one also requires the caller to be in session 0.
			CheckCaller(true);
			RunWithTimeout(() => {
				ProcessCredentialData(hdxCertificateReference);
				if (UcsAddress == null) TraceError("HdxCredentialSelector::Initialize() Error contacting User Credential Service");
			});
		}

		/// <summary>
		/// Process the credential data supplied in Initialize/depending on its contents, 
		///  The credential data is either empty or a FAS HxdCredential cookie
		///   prefixed by 'A' 'B' 'C' etc.
		/// </summary>
		/// <param name="credentialData">
		///  Empty (in the case where the Controller already has a reference to the certificate) or
        ///  Provided by GenerateAssertion, prefix with a single letter indicating which FAS to talk to
		/// The character prefixing indicates which FAS to contact.  
		///  The first FAS is identified by the prefix 'A'
		///  The second FAS is identified by the prefix 'B', and so on.
		/// </param>
		private void ProcessCredentialData(string credentialData)
		{
			// Reset the state
			UcsAddress = null;
			// This flag is cleared on every Initialize, so the first certificate used after each
			// Initialize is logged again.
			EventLoggedCertificate = false;

			// The reset above runs before this check, so empty input always leaves no server
			// selected. QueryLogonMethod then reports AccessDenied, and the connect helpers throw.
			if (string.IsNullOrEmpty(credentialData)) {
				return;
			}
				 
			try {
				CredentialData = credentialData;
				// The cookie sent to the server is everything after the prefix letter, so "APqF16"
				// gives the cookie "PqF16".
				Cookie = credentialData.Substring(1);

				// credentialData[0]
				int ucsNumber = credentialData[0] - 65;
				// The prefix letter is turned into a zero-based server index by subtracting 65,
				// the code of 'A', so "A..." selects index 0 and "C..." selects index 2. Any other
				// first character, such as a lowercase letter, gives an index that only matches if
				// some server has that number. If nothing matches, UcsAddress stays null and later
				// calls fail when they try to connect.
				foreach (var port in FederatedAuthenticationServer.List())
				{
					if (ucsNumber == port.Index) {
						UcsAddress = port;
						break;
					}
				}
			}
			catch (Exception ex) {
				TraceError("HdxCredentialSelector::ProcessCredentialData() Failed to identify the User Credential Service: {0}", ex.Message);
			}
		}


		/// <summary>
		/// Connect to FAS
		/// </summary>
		/// <returns>FAS connection object</returns>
		private ChannelFactory<IConvertCredentials> ConnectToUserCredentialService()
		{
			// The value is copied once so that the null check and the connect call use the same
			// server.
			var address = UcsAddress;
			if (address == null) {
				TraceError("HdxCredentialSelector::ConnectToUserCredentialService() failed to locate to User Credential Service");
				throw new LogonCspException("Could not locate User Credential Server");
			}
			TraceInformation("HdxCredentialSelector::ConnectToUserCredentialService() Connecting to User Credential Service: {0}", address);

			return address.GetCredentialMapping();
		}

		/// <summary>
		/// Connect to FAS and return the logon CSP interface from it.
		/// </summary>
		/// <returns>FAS connection object</returns>
		private ChannelFactory<ILogonCsp> ConnectToLogonCsp()
		{
			var address = UcsAddress;
			if (address == null) {
				TraceError("HdxCredentialSelector::ConnectToLogonCsp() failed to locate to User Credential Service");
				throw new LogonCspException("Could not locate User Credential Server");
			}
			TraceInformation("HdxCredentialSelector::ConnectToLogonCsp() Connecting to User Credential Service: {0}", address);

			return address.GetLogonCsp();
		}

		/// <summary>
		/// Last known credential data
		/// </summary>
		private string CredentialData
		{
			// Every piece of state goes through the lock because it is read and written on the
			// worker threads started by RunWithTimeout.
			get { lock (_stateLock) return _credentialData; }
			set { lock (_stateLock) _credentialData = value; }
		}

		/// <summary>
		/// Last known cookie
		/// </summary>
		private string Cookie
		{
			get { lock (_stateLock) return _cookie; }
			set { lock (_stateLock) _cookie = value; }
		}

		/// <summary>
		/// Address of UCS installation 
		/// </summary>
		private FederatedAuthenticationServer UcsAddress
		{
			get { lock (_stateLock) return _ucsAddress; }
			set { lock (_stateLock) _ucsAddress = value; }
		}

		/// <summary>
		/// Has an event already been logged (for this instance), to show that a logon has occurred?
		/// (note: we only want to log the first certificate used, otherwise the event log can get swamped)
		/// </summary>
		private bool EventLoggedCertificate
		{
			get { lock (_stateLock) return _eventLoggedCertificate; }
			set { lock (_stateLock) _eventLoggedCertificate = value; }
		}

		/// <summary>
		/// Query the list of available login method.  Required as part of inferface IHdxCredentialSelector
		/// </summary>
		/// <param name="methodsIn"></param>
		/// <exception cref="COMException">E_FAIL / E_INVALIDARG</exception>
		public void QueryLogonMethod(ref HdxLogonMethod methodsIn)
		{
			TraceInformation("HdxCredentialSelector::QueryLogonMethod() [available methods: {0}]", methodsIn);
			CheckCaller(false);

			// Returned value
			var methods = HdxLogonMethod.AccessDenied;

			// Actual function to run:-
			RunWithTimeout(() => {
				// The address is read once into a local, so the null check and the later use see
				// the same value even if Initialize runs on another thread.
				var ucsAddress = UcsAddress;
				if (ucsAddress == null) {
					var id = CredentialData;
					if (string.IsNullOrEmpty(id)) {
						TraceSecurity(101, "Identity Assertion Logon failed.  Unrecognised Federated Authentication Service [id: {0}]", "<N/A>");
					} else {
						// This logs the numeric server index (for example 1 for "B..."), not the
						// prefix letter.
						TraceSecurity(101, "Identity Assertion Logon failed.  Unrecognised Federated Authentication Service [id: {0}]", id[0] - 65);
					}
					methods = HdxLogonMethod.AccessDenied;
					return;
				}

				ChannelFactory<IConvertCredentials> connection = null;
				try
				{
					connection = ConnectToUserCredentialService();

					// Obtain information on the available credentials:
					var client = connection.CreateChannel();
					// Calls made inside this scope carry the operation context of this channel.
					// The scope is disposed before the factory is closed.
					using (new OperationContextScope((IContextChannel)client)) {
						var version = client.GetConvertCredentialsVersionNumber(1);
						var cookie = Cookie;

						string username, usernameSid;
						var availableCredentials = client.CheckAvailableCredentials(cookie, out username, out usernameSid);

						SecurityIdentifier actualUserSid;
						try {
							// This resolves the name the server returned to a local account SID.
							// Logon is only allowed when that SID equals the SID the server
							// reported. A name that cannot be resolved is denied.
							actualUserSid = new WindowsIdentity(username).User;
						}
						catch (Exception ex) {
							TraceSecurity(102, "Identity Assertion Logon failed.  Could not lookup SID for {0} [Exception: {1}{2}]", username, ex.Message, ex.StackTrace);
							methods = HdxLogonMethod.AccessDenied;
							return;
						}

						// SecurityIdentifier overloads != to compare values, not references. The
						// constructor throws on a malformed SID string, and the outer catch turns
						// that into AccessDenied.
						if (actualUserSid != new SecurityIdentifier(usernameSid))
						{
							TraceSecurity(103, "Identity Assertion Logon failed.  User {0} has SID {1}, expected SID {2}.", username, actualUserSid, usernameSid);
							methods = HdxLogonMethod.AccessDenied;
							return;
						}
						
						TraceInformation("HdxCredentialSelector::QueryLogonMethod() Result: [Certificate: {0}][Password: {1}]",
						                 availableCredentials.IsCertificateAvailable, availableCredentials.IsPasswordAvailable);

						if (availableCredentials.IsCertificateAvailable) {
							if (availableCredentials.IsVirtualSmartcardAvailable) {
								// The session is recorded under the user's SID only when a virtual
								// smartcard is available. Otherwise any earlier entry for that SID
								// is removed, so no stale server or cookie stays attached to the
								// user.
								SessionTracker.Store(actualUserSid, new SessionTracker { UcsAddress = ucsAddress.Address, UcsHandle = cookie, UserName = username });
							} else {
								SessionTracker.Remove(actualUserSid);
							}
							methods = HdxLogonMethod.HdxCertificateLogon;
							return;

						} 
						// A password is only offered when no certificate is available, because the
						// certificate branch returns first.
						if (availableCredentials.IsPasswordAvailable) {
							methods = HdxLogonMethod.PasswordLogon;
							return;
						}
					}
				} catch (Exception e) {
					TraceSecurity(104, "Identity Assertion Logon failed.  Failed to connect to Federated Authentication Service: {0} [Error: {1} {2}]", ucsAddress, e.Message, e.StackTrace);
				}
				finally
				{
					if (connection != null) {
						try {
							// Errors from closing are ignored, so they do not hide the result or
							// the original exception.
							connection.Close();
						} catch (Exception) {
						}
					}
				}
				
				// This is reached when the server reports neither credential, or when any step
				// above threw.
				methods = HdxLogonMethod.AccessDenied;
			});

			// return value
			methodsIn = methods;
		}

		/// <summary>
		/// Get the data needed to log in to AD in pass through
		/// </summary>
		/// <param name="usernameOut">User</param>
		/// <param name="domainOut">domain </param>
		/// <param name="passwordOut">password</param>
		/// <exception cref="COMException">E_FAIL / E_INVALIDARG</exception>
		public void GetPasswordLogon(out string usernameOut, out string domainOut, out string passwordOut)
		{
			string username = null;
			string domain = null;
			string password = null;
			TraceInformation("HdxCredentialSelector::GetPasswordLogon() User Credential Service: {0}", UcsAddress);
			CheckCaller(false);
			
			RunWithTimeout(() => {
				ChannelFactory<IConvertCredentials> connection = null;
				try {
					connection = ConnectToUserCredentialService();

					// Obtain information on the available credentials:
					var client = connection.CreateChannel();
					using (new OperationContextScope((IContextChannel)client)) {
						// If this call fails, the exception is only logged, and the host receives
						// whatever username, domain and password hold at that point, which is null
						// if nothing was set.
						client.ObtainDomainPassword(Cookie, ref username, ref domain, ref password);
						TraceSecurity(105, "Identity Assertion Logon.  Logging in [Username: {0}][Domain: {1}]", username, domain);
					}
				}
				catch (Exception ex) {
					TraceSecurity(107, "Identity Assertion Logon failed.  [Exception: {0}{1}]", ex.Message, ex.StackTrace);
				}
				finally {
					if (connection != null) {
						try {
							connection.Close();
						} catch (Exception) {
							/* Ignore */
						}
					}
				}
			});
			usernameOut = username;
			domainOut = domain;
			passwordOut = password;
		}

		/// <summary>
		/// Called by Host when Smart Card Logon Service (SCardLogon) logon is required for that remote session
		/// </summary>
		/// <param name="username">As previously provided in Initialize</param>
		/// <param name="domain">As previously provided in Initialize</param>
		/// <param name="pin">PIN used to unlock the card</param>
		/// <param name="cardName">Name of the card</param>
		/// <param name="readerName">Name of the card reader</param>
		/// <param name="containerName">Name of the container storing the certificate</param>
		/// <param name="cspName">Name of the cryptographic provider supporting the card</param>
		/// <exception cref="COMException">E_FAIL / S_FALSE</exception>
		public void GetSmartcardLogon(out string username, out string domain, out string pin, out string cardName, out string readerName, out string containerName, out string cspName)
		{
			TraceError("HdxCredentialSelector::GetSmartcardLogon");
			
			CheckCaller(false);
			// This logon method is not supported. After the caller check it always throws.
			throw new LogonCspException("Invalid logon method");
		}
		
		/// <summary>
		///  Called by Host to obtain a reference to the certificate obtained in Initialize.  If and only if returns S_OK, GetLogonCertificate is called.
		/// </summary>
		/// <param name="hdxCertificateReferenceOut"></param>
		/// <exception cref="COMException">E_FAIL / S_FALSE</exception>
		public void GetHdxCertificateLogonReference(out string hdxCertificateReferenceOut)
		{
			string hdxCertificateReference = null;
			TraceInformation("HdxCredentialSelector::GetHdxCertificateLogonReference");
			CheckCaller(false);

			RunWithTimeout(() => {
				hdxCertificateReference = null;

				ChannelFactory<IConvertCredentials> connection = null;
				try
				{
					connection = ConnectToUserCredentialService();

					var client = connection.CreateChannel();
					using (new OperationContextScope((IContextChannel)client)) {
						string certificateCookie;
						client.ObtainLogonCertificate(Cookie, out certificateCookie);
						// The original prefix letter is put back in front of the new certificate
						// cookie. This lets the reference be passed back into Initialize(string)
						// and reach the same server. For example, prefix 'B' and cookie "xyz" give
						// "Bxyz".
						hdxCertificateReference = CredentialData[0] + certificateCookie;
						TraceInformation("HdxCredentialSelector::GetHdxCertificateLogonReference() OK");
					}
				} catch (Exception e) {
					TraceError("HdxCredentialSelector::GetHdxCertificateLogonReference() Error contacting User Credential Service at: {0} [Error: {1} {2}]", UcsAddress, e.Message, e.StackTrace);
					throw;
				} finally {
					if (connection != null) {
						try {
							connection.Close();
						} catch (Exception) {
						}
					}
				}
			}, new TimeSpan(0, 0, 60));

			hdxCertificateReferenceOut = hdxCertificateReference;
		}


		/// <summary>
		/// Called by Host when Identity Assertion logon is required for that remote session
		/// </summary>
		/// <param name="credentialGetSerializationResponse">serialization of the credential [byte 0] + the cookie </param>
		/// <exception cref="COMException">E_FAIL / S_FALSE</exception>
		public void GetRawCredentialSerialization(out byte[] credentialGetSerializationResponse)
		{
			TraceError("HdxCredentialSelector::GetRawCredentialSerialization");
			
			CheckCaller(false);
			// Raw serialization is not supported. After the caller check it always throws.
			throw new LogonCspException("Invalid logon method");
		}


		/// <summary>
		/// Called by Host when Identity Assertion logon is required for that remote session
		/// </summary>
		/// <param name="certificateOut"></param>
		/// <exception cref="COMException">E_FAIL / S_FALSE</exception>
		public void GetLogonCertificate(out byte[] certificateOut)
		{
			byte[] certificate = null;
			TraceInformation("HdxCredentialSelector::GetLogonCertificate");
			CheckCaller(true);

			RunWithTimeout(() => {
				ChannelFactory<ILogonCsp> connection = null;
				try {
					connection = ConnectToLogonCsp();
					var client = connection.CreateChannel();
					using (new OperationContextScope((IContextChannel)client)) {
						var publicKey = client.GetPublicKey(Cookie, null, 0);
						var certificateData = publicKey.X509Certificate;

						// Only report the first certificate used, otherwise we may swamp the event log
						if (!EventLoggedCertificate) {
							TraceSecurity(106, "Identity Assertion Logon.  Logging in [Certificate: {0}]", new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateData));
							EventLoggedCertificate = true;
						}
						certificate = certificateData;
					}
				} catch (Exception ex) {
					TraceSecurity(107, "Identity Assertion Logon failed.  [Exception: {0}{1}]", ex.Message, ex.StackTrace);
					// Rethrown so RunWithTimeout passes the failure to the host. GetPasswordLogon
					// does not rethrow; it returns nulls instead.
					throw;
				} finally {
					if (connection != null) {
						try {
							connection.Close();
						} catch (Exception) {
							//Ignore
						}
					}
				}
			});

			certificateOut = certificate;
		}


		/// <summary>
		/// Perform a certificate hash:  Note, this may throw COMException(e_fail)
		/// </summary>
		/// <param name="hash"></param>
		/// <param name="hashAlgorithm"></param>
		/// <param name="signatureOut"></param>
		/// <exception cref="COMException">E_FAIL / S_FALSE</exception>
		public void PerformCertificateHash(byte[] hash, int hashAlgorithm, out byte[] signatureOut)
		{
			byte[] signature = null; // return value
			TraceInformation("HdxCredentialSelector::PerformCertificateHash");
			CheckCaller(true);

			RunWithTimeout(() => {
				ChannelFactory<ILogonCsp> connection = null;
				try {
					connection = ConnectToLogonCsp();
					var client = connection.CreateChannel();
					using (new OperationContextScope((IContextChannel)client)) {
						signature = client.SignHash(Cookie, null, 0, hashAlgorithm, hash);
					}
				} catch (Exception ex) {
					TraceSecurity(107, "HdxCredentialSelector::PerformCertificateHash() Failed: [Error: {0} {1}]",
					              ex.Message, ex.StackTrace);
					throw;
				} finally {
					if (connection != null) {
						try {
							connection.Close();
						} catch (Exception) {
						}
					}
				}
			});
			
			signatureOut = signature;
		}

		/// <summary>
		/// Perform a certificate Decrypt
		/// </summary>
		/// <param name="encryptedData"></param>
		/// <param name="paddingType"></param>
		/// <param name="sessionKeyAlgorithm"></param>
		/// <param name="decryptedDataOut"></param>
		/// <exception cref="COMException">E_FAIL / S_FALSE</exception>
		public void PerformCertificateDecrypt(byte[] encryptedData, int paddingType, int sessionKeyAlgorithm, out byte[] decryptedDataOut)
		{
			byte[] decryptedData = null; // return value
			TraceInformation("HdxCredentialSelector::PerformCertificateDecrypt");
			CheckCaller(true);

			RunWithTimeout(() => {
				decryptedData = null;

				ChannelFactory<ILogonCsp> connection = null;
				try {
					connection = ConnectToLogonCsp();
					var client = connection.CreateChannel();
					using (new OperationContextScope((IContextChannel)client)) {
						decryptedData = client.DecryptData(Cookie, null, 0, 0, paddingType, encryptedData);
					}
				} catch (Exception ex) {
					TraceSecurity(107, "HdxCredentialSelector::PerformCertificateDecrypt() Failed: [Error: {0} {1}]",
					              ex.Message, ex.StackTrace);
					throw;
				} finally {
					if (connection != null) {
						try {
							connection.Close();
						} catch (Exception) {
						}
					}
				}
			});
			
			decryptedDataOut = decryptedData;
		}

		
        private delegate void FunctionWithTimeout();

		/// <summary>
		/// Run a function with timeout protection
		/// </summary>
		/// <param name="function"></param>
		/// <param name="timeout"></param>
		/// <exception cref="COMException">E_FAIL / E_INVALIDARG</exception>
        private static void RunWithTimeout(FunctionWithTimeout function, TimeSpan? timeout = null) {
			Exception exceptionToThrow = null;
			// The work runs on a separate thread so the caller can stop waiting after the limit.
			// On timeout that thread is not stopped and may keep running, and its result is thrown
			// away. Exceptions are caught here because an exception on this thread would otherwise
			// never reach the caller.
			var thread = new Thread(() => {
				try {
					function();
				} catch (Exception e) {
					exceptionToThrow = e;
				}
			});
			thread.Start();
			// Join returns false when the limit passes. The default is DefaultTimeoutSeconds (30
			// s) unless a caller passes a longer one, as GetHdxCertificateLogonReference does with
			// 60 s.
			if (!thread.Join(timeout ?? new TimeSpan(0, 0, DefaultTimeoutSeconds))) {
				TraceSecurity(107, "HdxCredentialSelector::RunWithTimeout() Timeout [StackTrace: {0}]", new StackTrace());
				throw new LogonCspException(LogonCspException.ErrorCodes.InternalError, "Timeout Exception");
			}
			if (exceptionToThrow != null) {
				// The captured exception is rethrown on the calling thread. Using "throw e"
				// replaces its stack trace with this one, so the worker's trace is only kept in
				// the earlier log entries.
				throw exceptionToThrow;
			}
		}

		/// <summary>
		/// Check the caller is authorized
		/// </summary>
		/// <exception cref="COMException">E_ACCESSDENIED</exception>
		private static void CheckCaller(bool mustBeSession0)
		{
			// This description grows as each check passes, so the denial event shows how far the
			// caller got.
			var callerDescription = "";
			var isAuthorized = false;
			var tokenSessionIdPtr = IntPtr.Zero;
			var revertImpersonation = true;
			
			try {
				// Authorization is performed by checking if the caller has SYSTEM identity using CoImpersonateClient
				if (CoImpersonateClient() != 0) {
					revertImpersonation = false;
					callerDescription = "CheckCaller()  -- Could not identify caller.";
					throw new LogonCspException("Access Denied: " + callerDescription);
				}

				// get identity of the caller
				var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
				callerDescription = "CheckCaller() [caller: " + identity.Name + ", IsSystem: " + identity.IsSystem + ", impersonationLevel: " + identity.ImpersonationLevel + "]";

				// 1. Reject anonymous users
				if (identity.ImpersonationLevel == TokenImpersonationLevel.None || identity.ImpersonationLevel == TokenImpersonationLevel.Anonymous) {
					throw new LogonCspException("Access Denied: " + callerDescription);
				}

				// 2. Check if the caller is the System account
				if (!identity.IsSystem) {
					throw new LogonCspException("Access Denied: " + callerDescription);
				}

				// 3. obtain impersonated caller's session id
				tokenSessionIdPtr = Marshal.AllocCoTaskMem(4);
				int returnLength;
				// TokenSessionId (12) is the TOKEN_INFORMATION_CLASS value for the session id.
				if (!GetTokenInformation(identity.Token, TokenSessionId, tokenSessionIdPtr, 4, out returnLength)) {
					callerDescription += "[Session: <error retrieving TokenSessionId>]";
					throw new LogonCspException("Access Denied: " + callerDescription);
				}
				// 4. Reject callers who are not in session 0, where that is required
				var sessionId = Marshal.ReadInt32(tokenSessionIdPtr);
				callerDescription += "[Session: " + sessionId + "]";
				// Session 0 is only required when mustBeSession0 is true. The certificate entry
				// points pass true; the others accept a SYSTEM caller in any session.
				if (mustBeSession0 && sessionId != 0) {
					throw new LogonCspException("Access Denied: " + callerDescription);
				}

				// All checks passed
				isAuthorized = true;
			}
			finally {
				if (tokenSessionIdPtr != IntPtr.Zero) {
					Marshal.FreeCoTaskMem(tokenSessionIdPtr);
				}
				// The thread goes back to its own identity on every path, including after a failed
				// check.
				if (revertImpersonation) {
					CoRevertToSelf();
				}
				// Every call logs either success or an ACCESS_DENIED security event. A failed
				// check still leaves the exception to reach the caller.
				if (isAuthorized) {
					TraceInformation("HdxCredentialSelector::CheckCaller() ok: [{0}]", callerDescription);
				} else {
					TraceSecurity(108, "Identity Assertion Subsystem.  ACCESS_DENIED [Caller: {0}]", callerDescription);
				}
			}
		}
	}
}
