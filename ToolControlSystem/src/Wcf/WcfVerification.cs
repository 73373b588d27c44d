using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A check the user confirms when a tool is issued or returned (a row of the Verifications
    /// table), with an optional picture and sound.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfVerification : ILoggable, IScreenObject, I_IdObject, IImagePusherInfo
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [IsDbNullable]
        [DataMember]
        public DateTime? ImageUpdated { get; set; }

        [IsDbNullable]
        [DataMember]
        public DateTime? SoundUpdated { get; set; }

        /// <summary>
        /// The text shown to the user.
        /// </summary>
        [DataMember]
        public WcfCustomText CustomText { get; set; }

        /// <summary>
        /// A second employee has to confirm it.
        /// </summary>
        [DataMember]
        public bool DualUserVerify { get; set; }

        [DataMember]
        public VerificationOptions Options { get; set; }

        public string DisplayName => Name;

        /// <summary>
        /// ImageUpdated must be set.
        /// </summary>
        public WcfFileTransferRequest GetImageFileTransferInfo()
        {
            return new WcfFileTransferRequest
            {
                Type = FileTypes.Picture,
                TypeIndex = Id,
                TimeStampTicks = ImageUpdated.Value.Ticks
            };
        }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append("Name = " + Name + "; ");
            sb.Append("Description = " + Description + "; ");
            sb.Append($"{nameof(ImageUpdated)} = {ImageUpdated}; ");
            sb.Append($"{nameof(SoundUpdated)} = {SoundUpdated}; ");
            if (CustomText != null)
            {
                sb.Append("CustomText = " + CustomText.LogInfo() + "; ");
            }
            sb.Append($"{nameof(DualUserVerify)} = {DualUserVerify}; ");
            sb.Append($"{nameof(Options)} = {Options}; ");
            return sb.ToString();
        }
    }
}
