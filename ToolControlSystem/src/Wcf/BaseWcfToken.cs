/*
 * Carries a token subject and three epoch timestamps: issued-at, not-before and expires. Read-only
 * DateTime views convert them through FromEpochToDateTime. Delete marks the token as deleted by
 * zeroing all three timestamps, and IsDeleted checks for that state. LogInfo writes the raw
 * values.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Claims;
using System.Text;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Marked for both runtime and data-contract serialization; only DataMember properties travel
    /// in the data contract.
    /// </summary>
    [Serializable]
    [DataContract]
    public class BaseWcfToken
    {
        #region Properties

        [DataMember]
        public string Subject { get; private set; }

        [DataMember]
        public long IssuedAt { get; private set; }

        /// <summary>
        /// Computed on every get and not a DataMember, so it is never serialized; it always follows
        /// the current IssuedAt.
        /// </summary>
        public DateTime IssuedAtDateTime
        {
            get
            {
                return Extensions.DateTimeExtensions.FromEpochToDateTime(this.IssuedAt);
            }
        }

        [DataMember]
        public long NotBefore { get; private set; }

        public DateTime NotBeforeDateTime
        {
            get
            {
                return Extensions.DateTimeExtensions.FromEpochToDateTime(this.NotBefore);
            }
        }

        [DataMember]
        public long Expires { get; private set; }

        public DateTime ExpiresDateTime
        {
            get
            {
                return Extensions.DateTimeExtensions.FromEpochToDateTime(this.Expires);
            }
        }

        #endregion Properties

        #region Constructor

        // Never created from client side
        private BaseWcfToken()
        {
        }

        /// <summary>
        /// Stores the values without checks; nothing here enforces an order among the three
        /// timestamps.
        /// </summary>
        public BaseWcfToken(string subject, long issuedAt, long notBefore, long expires)
        {
            this.Subject = subject;
            this.IssuedAt = issuedAt;
            this.NotBefore = notBefore;
            this.Expires = expires;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// True only when all three timestamps are 0, so a token constructed with all three set to
        /// 0 also counts as deleted.
        /// </summary>
        [ExcludeFromUpdateTest]
        public bool IsDeleted { get { return this.IssuedAt == 0 && this.NotBefore == 0 && this.Expires == 0; } }

        /// <summary>
        /// Subject is left unchanged, so a deleted token still logs its subject.
        /// </summary>
        public void Delete()
        {
            this.IssuedAt = 0;
            this.NotBefore = 0;
            this.Expires = 0;
        }

        #endregion Methods

        #region ILoggable

        /// <summary>
        /// Virtual so derived tokens can replace this output; timestamps are written as raw epoch
        /// numbers, not converted dates.
        /// </summary>
        public virtual string LogInfo()
        {
            var info = new StringBuilder();

            info.Append("Subject = " + this.Subject + "; ");
            info.Append($"{nameof(this.IssuedAt)} = {this.IssuedAt}; ");
            info.Append($"{nameof(this.NotBefore)} = {this.NotBefore}; ");
            info.Append($"{nameof(this.Expires)} = {this.Expires}; ");

            return info.ToString();
        }

        #endregion ILoggable
    }

}
