/*
 * Holds per-audit-type option flags that can be stored as JSON text and can notify listeners when
 * a value changes. The one flag travels in JSON under the short key "OIA".
 */
using System;
using Common;
using Newtonsoft.Json;
using ToolControlSystem.Interfaces;
using System.Xml.Serialization;

namespace ToolControlSystem.Wcf
{
    [System.Serializable]
    public class AuditOptions : NotifyPropertyChangedBase
    {
        [JsonProperty(PropertyName = "OIA")]
        public Boolean OnlyIfAccessed
        {
            // The setter raises the change notification only when the value actually differs, so
            // assigning the current value again is silent.
            get => this.mOnlyIfAccessed;
            set
            {
                if(value != this.mOnlyIfAccessed)
                {
                    this.mOnlyIfAccessed = value;
                    this.OnPropertyChanged(nameof(this.OnlyIfAccessed));
                }
            }
        }
        /// <summary>
        /// Marked NonSerialized, so binary serialization skips this field. JSON still carries the
        /// value through the public property under "OIA".
        /// </summary>
        [NonSerialized]
        private Boolean mOnlyIfAccessed = false;

        public AuditOptions(bool onlyIfAccessed)
        {
            this.OnlyIfAccessed = onlyIfAccessed;
        }
    }
}
