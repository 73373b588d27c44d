/*
 * Carries what a device needs to join the service: a credential of one type, connection
 * parameters, and flags telling how the join started. Each constructor fills one case: restoring
 * from stored device parameters after an update, a fresh badge or user name join, or an auto
 * database recovery that has only connection parameters. IsCompleteInfoForJoin checks that the
 * chosen credential type has its fields filled. LogInfo builds a diagnostic line that reports the
 * badge and HashedUserLogin only as null or not null.
 */
using System.Data.Common;
using System.Text;

using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
	public class JoinServiceInfo
	{
		public AuthenticationCredentialTypes CredentialType { get; set; }

		public string BadgeCredential { get; set; }
		public string UserNameCredential { get; set; }
		public string HashedUserLogin { get; set; }

		public ServiceConnectionParameters ServiceConnectionParams { get; set; }

		public bool IsResumedAfterUpdate { get; set; }

		public bool IsAutoDbRecoveryMode { get; set; }

		public JoinServiceInfo(WcfDeviceParameters deviceParameters)
		{
			// The .Value call throws InvalidOperationException when no credential type is stored,
			// so this constructor needs one.
			CredentialType = (AuthenticationCredentialTypes)deviceParameters.ResumeJoinServiceCredentialType.Value; //should always have a value because we should have only stored this if we stored the token

			if (CredentialType == AuthenticationCredentialTypes.Badge)
			{
				BadgeCredential = deviceParameters.ResumeJoinServiceToken;
			}
			else if (CredentialType == AuthenticationCredentialTypes.UserNamePassword)
			{
				UserNameCredential = deviceParameters.ResumeJoinServiceToken;
				HashedUserLogin = deviceParameters.ResumeJoinServiceToken2;
			}

			ServiceConnectionParams = deviceParameters.ServiceConnectionParams.Clone();

			IsResumedAfterUpdate = true;
		}

		public JoinServiceInfo(ServiceConnectionParameters serviceConnectionParams, string badgeNumber)
		{
			CredentialType = AuthenticationCredentialTypes.Badge;
			BadgeCredential = badgeNumber;
			ServiceConnectionParams = serviceConnectionParams;

			IsResumedAfterUpdate = false;
		}

		public JoinServiceInfo(ServiceConnectionParameters serviceConnectionParams, string userName, string hashedPw)
		{
			CredentialType = AuthenticationCredentialTypes.UserNamePassword;
			UserNameCredential = userName;
			HashedUserLogin = hashedPw;
			ServiceConnectionParams = serviceConnectionParams;

			IsResumedAfterUpdate = false;
		}

		/// <summary>
		/// No credential is set here, so IsCompleteInfoForJoin can never return true for an object
		/// built this way.
		/// </summary>
		public JoinServiceInfo(ServiceConnectionParameters serviceConnectionParams)
		{
			IsAutoDbRecoveryMode = true;
			ServiceConnectionParams = serviceConnectionParams;
		}

		public bool IsCompleteInfoForJoin()
		{
			// Connection parameters must be valid, and the credential type's own fields must be
			// non-empty; for example, a Badge type with an empty BadgeCredential fails even when
			// the parameters are valid.
			if (ServiceConnectionParams.IsValid()
				&& ((CredentialType == AuthenticationCredentialTypes.Badge && !string.IsNullOrEmpty(BadgeCredential))
					|| (CredentialType == AuthenticationCredentialTypes.UserNamePassword && !string.IsNullOrEmpty(UserNameCredential) && !string.IsNullOrEmpty(HashedUserLogin))))
				return true;

			return false;
		}

		public string LogInfo()
		{
			var builder = new StringBuilder();
			bool isBadge = CredentialType == AuthenticationCredentialTypes.Badge;
			// Any type other than Badge is printed as Username/password.
			builder.Append("CredentialType: " + (isBadge ? "Badge" : "Username/password") + "; ");
			if (isBadge)
			{
				builder.Append("BadgeCredential is " + (BadgeCredential == null ? "null" : "not null") + "; ");
			}
			else
			{
				builder.Append("UserNameCredential: " + UserNameCredential + "; ");
				builder.Append("HashedUserLogin is " + (HashedUserLogin == null ? "null" : "not null") + "; ");
			}

			builder.Append("ServiceConnectionParams: " + ServiceConnectionParams.LogInfo());
			builder.Append($"{nameof(IsResumedAfterUpdate)}: {IsResumedAfterUpdate}; ");
			builder.Append($"{nameof(IsAutoDbRecoveryMode)}: {IsAutoDbRecoveryMode}; ");

			return builder.ToString();
		}
	}
}
