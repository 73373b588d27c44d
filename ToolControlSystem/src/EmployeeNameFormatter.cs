/*
 * Builds one display string for an employee by appending the last name, then each of first name,
 * middle part and title with its own separator, skipping any of those three that is null or empty.
 */
using System.Linq;
using System.Text;

namespace ToolControlSystem
{
    public static class EmployeeNameFormatter
    {
        /// <summary>
        /// Produces "Last, First M. , Title"; with only last and title it gives "Last, Title".
        /// </summary>
        public static string FormatEmployeeName(string first, string middle, string last, string title)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(last);

            if (!string.IsNullOrEmpty(first))
            {
                sb.Append(", ");
                sb.Append(first);
                // This trailing space stays even when there is no middle part, so first name plus
                // title gives "Lee, Ann , Dr".
                sb.Append(" ");
            }
            if (!string.IsNullOrEmpty(middle))
            {
                sb.Append(middle);
                sb.Append(". ");
            }
            if (!string.IsNullOrEmpty(title))
            {
                sb.Append(", ");
                sb.Append(title);
            }

            return sb.ToString();
        }
    }
}
