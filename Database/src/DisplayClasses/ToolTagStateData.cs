/*
 * Holds a tool's identity, tag and issued state, and formats them as a semicolon-separated log
 * line, such as "ID: 5; PartNumber: ...; Issued: False; ".
 */
using System.Text;

namespace Database.DisplayClasses
{
    public class ToolTagStateData
    {
        public int ID;
        public string PartNumber;
        public string Description;
        public string Tag;
        public bool Issued;

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(ID)}: {ID}; ");
            sb.Append($"PartNumber: {PartNumber}; ");
            sb.Append($"Description: {Description}; ");
            sb.Append($"Tag: {Tag}; ");
            sb.Append($"{nameof(Issued)}: {Issued}; ");
            return sb.ToString();
        }
    }
}
