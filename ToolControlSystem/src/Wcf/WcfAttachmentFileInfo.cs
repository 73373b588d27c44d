/*
 * Describes one attachment as a WCF data contract. The attachment is either an uploaded file,
 * where only the file name is kept, or a link given as a Uri. Both public constructors route into
 * one private constructor, which fills the shared fields and sets the upload time. LogInfo turns
 * the record into a single log line.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;
using System.Collections.Generic;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    [Serializable]
    public class WcfAttachmentFileInfo : ILoggable
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public String DisplayName { get; set; }

        [DataMember]
        public String Description { get; set; }

        [DataMember]
        public int UpdatedByEmployeeId { get; set; }

        [DataMember]
        public DateTime DateUploaded { get; set; }

        [DataMember]
        public String FileName { get; set; }

        [DataMember]
        public Uri FileLink { get; set; }

        /// <summary>
        /// Builds a file attachment. The private constructor receives a null link, so FileLink
        /// stays null and FileName takes fileInfo.Name.
        /// </summary>
        public WcfAttachmentFileInfo(Int32 id, String displayName, String description, int updatedByEmployeeId, FileInfo fileInfo, DateTime? dateUploaded = null)
            : this(id, displayName, description, updatedByEmployeeId, fileInfo, null, dateUploaded) { }

        /// <summary>
        /// Builds a link attachment. The private constructor receives a null FileInfo, so FileName
        /// stays null.
        /// </summary>
        public WcfAttachmentFileInfo(Int32 id, String displayName, String description, int updatedByEmployeeId, Uri linkInfo, DateTime? dateUploaded = null)
            : this(id, displayName, description, updatedByEmployeeId, null, linkInfo, dateUploaded) { }

        private WcfAttachmentFileInfo(Int32 id, String displayName, String description, int updatedByEmployeeId, FileInfo fileInfo, Uri linkInfo, DateTime? dateUploaded)
        {
            this.Id = id;
            this.DisplayName = displayName;
            this.Description = description;
            this.DateUploaded = DateTime.UtcNow;
            this.UpdatedByEmployeeId = updatedByEmployeeId;
            // Keeps only the bare name from the FileInfo, such as "a.pdf" for C:\x\a.pdf. The
            // directory path is not stored.
            this.FileName = fileInfo != null ? fileInfo.Name : null;
            this.FileLink = linkInfo;

            if (dateUploaded.HasValue) this.DateUploaded = dateUploaded.GetValueOrDefault();
        }

        private WcfAttachmentFileInfo()
        {

        }

        /// <summary>
        /// Builds "Name = value; " pairs in a fixed order. FileLink and FileName are appended only
        /// when they are non-null, so a file attachment logs FileName and a link attachment logs
        /// FileLink.
        /// </summary>
        public String LogInfo()
        {
            var strBuilder = new StringBuilder();
            strBuilder.Append("DisplayName = " + this.DisplayName + "; ");
            strBuilder.Append("Description = " + this.Description + "; ");
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.DateUploaded), this.DateUploaded));
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.UpdatedByEmployeeId), this.UpdatedByEmployeeId));

            if(this.FileLink != null)
            {
                strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.FileLink), this.FileLink));
            }

            if (this.FileName != null)
            {
                strBuilder.Append("FileName = " + this.FileName + "; ");
            }
            return strBuilder.ToString();
        }
    }
}
