/*
 * Builds and parses the names of archived .jpg images and maps them to folders. Each name holds an
 * image-kind prefix, a 14-digit timestamp and an 8-character serial number. The public GetFileName
 * overloads turn a DateTime into timestamp text and pass through private overloads that build the
 * kind-specific identifier; all of them end in the three-string overload, which joins identifier,
 * timestamp, serial and extension. Reading goes the other way: the first character picks a
 * per-kind format check, and an offset helper finds where the timestamp starts so the date or the
 * folder path can be cut out.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.FileTransfer
{
    public static class ArchiveImageFileOps
    {
        /// <summary>
        /// Gives 14 digits on a 24-hour clock; every length check and timestamp substring below
        /// relies on this length.
        /// </summary>
        internal const string DATE_FORMAT_STRING = "yyyyMMddHHmmss";
        /// <summary>
        /// Serial numbers are never checked directly; the verifiers only count on the total length,
        /// so a serial of any other length makes a built name fail verification.
        /// </summary>
        internal const int EXPECTED_SERIAL_NUMBER_LENGTH = 8;
        internal const string IMAGE_FILE_EXTENSION = ".jpg";
        /// <summary>
        /// VerifyFileNameFormat dispatches on the first character alone, so these four prefixes
        /// must start with distinct letters.
        /// </summary>
        internal const string TOOLBOX_IMAGE_PREFIX = "Dwr";
        internal const string PORTAL_IMAGE_PREFIX = "Cam";
        internal const string VERIFICATION_IMAGE_PREFIX = "V";
        internal const string TAMBOUR_IMAGE_PREFIX = "T";
        /// <summary>
        /// The tambour check matches these two-character prefixes with StartsWith and uses their
        /// length to find where the tool ID begins.
        /// </summary>
        public const string TAMBOUR_BEFORE_IMAGE_PREFIX = TAMBOUR_IMAGE_PREFIX + "B";
        public const string TAMBOUR_AFTER_IMAGE_PREFIX = TAMBOUR_IMAGE_PREFIX + "A";
        public const string TAMBOUR_UNKNOWN_IMAGE_PREFIX = TAMBOUR_IMAGE_PREFIX + "X";

        public static string GetTimeStampString(DateTime timeStamp)
        {
            // The invariant culture keeps digits and calendar independent of the machine's locale,
            // so ParseExact below can read the text back.
            return timeStamp.ToString(DATE_FORMAT_STRING, CultureInfo.InvariantCulture);
        }

        public static string GetFileName(DateTime time, string serialNumber, int drawer, bool isClosedImage)
        {
            return GetFileName(GetTimeStampString(time), serialNumber, drawer, isClosedImage);
        }

        public static string GetFileName(DateTime time, string serialNumber)
        {
            return GetFileName(GetTimeStampString(time), serialNumber);
        }

        public static string GetFileName(DateTime time, string serialNumber, int toolId, int verificationId)
        {
            return GetFileName(GetTimeStampString(time), serialNumber, toolId, verificationId);
        }

        public static string GetFileName(WcfSession sessionInfo, int drawer, bool isClosedImage)
        {
            // The session's end-time text is used as is, so it must already be in the 14-digit
            // format for the date to be read back from the name.
            return GetFileName(sessionInfo.EndTimeString, sessionInfo.SerialNumber, drawer, isClosedImage);
        }

        private static string GetFileName(string timeStampString, string serialNumber, int drawer, bool isClosedImage)
        {
            // The drawer is padded to two digits. Drawer 3 closed gives "Dwr03Closed", which with
            // an 8-character serial makes a 37-character name; "Open" gives 35. These are the two
            // lengths the toolbox check accepts, and drawers above 99 widen the field.
            return GetFileName(timeStampString, serialNumber, string.Format("{0}{1:D2}{2}", TOOLBOX_IMAGE_PREFIX, drawer, isClosedImage ? "Closed" : "Open"));
        }

        private static string GetFileName(string timeStampString, string serialNumber)
        {
            // Portal names have no separator, so the timestamp always starts right after the
            // 3-letter prefix.
            return GetFileName(timeStampString, serialNumber, PORTAL_IMAGE_PREFIX);
        }

        private static string GetFileName(string timeStampString, string serialNumber, int toolId, int verificationId)
        {
            // The verification ID comes before the tool ID: verification 12 with tool 5 gives
            // "V12T5_", and the underscore marks where the timestamp starts.
            return GetFileName(timeStampString, serialNumber, string.Format("{0}{1}T{2}_", VERIFICATION_IMAGE_PREFIX, verificationId, toolId));
        }

        public static string GetFileName(DateTime time, string serialNumber, int toolId, TambourImageModes mode)
        {
            // Stays on the unknown prefix when the mode is neither before nor after.
            string tambourPrefix = TAMBOUR_UNKNOWN_IMAGE_PREFIX;
            if(mode.IsBefore())
            {
                tambourPrefix = TAMBOUR_BEFORE_IMAGE_PREFIX;
            }
            else if(mode.IsAfter())
            {
                tambourPrefix = TAMBOUR_AFTER_IMAGE_PREFIX;
            }

            return GetFileName(time, serialNumber, toolId, tambourPrefix);
        }

        public static string GetFileName(DateTime time, string serialNumber, int toolId, string tambourPrefix)
        {
            // Tool 5 with "TB" gives "TB5_", followed by the timestamp, the serial and ".jpg".
            return GetFileName(GetTimeStampString(time), serialNumber, string.Format("{0}{1}_", tambourPrefix, toolId));
        }

        private static string GetFileName(string timeStampString, string serialNumber, string identifier)
        {
            // The offset helper and the verifiers all depend on this order: identifier, timestamp,
            // serial, extension.
            return identifier + timeStampString + serialNumber + IMAGE_FILE_EXTENSION;
        }

        /// <summary>
        /// Returns the index of the first timestamp digit. For V and T names this is one past the
        /// first underscore, and for portal names it is 3. For toolbox names it is 11 when index 5
        /// holds the C of "Closed", otherwise 9 for "Open". It reads fileName[0] and fileName[5]
        /// with no length check, so very short names throw.
        /// </summary>
        private static int GetYearPositionOffsetFromArchiveImageFilename(string fileName)
        {
            if(fileName[0] == 'V' || fileName[0] == 'T')
            {
                return fileName.IndexOf('_') + 1;                
            }
            else if(fileName[0] == 'C')
            {
                return 3;
            }
            else if(fileName[5] == 'C')
            {
                // Old versions of toolbox images had a -02F6 at the end of the filename for some reason
                return 11;
            }
            else
            {
                return 9;
            }
        }

        /// <summary>
        /// Dispatches on the first character only, and any other first letter, including lowercase,
        /// is rejected. An empty name throws on fileName[0], so callers must pass a non-empty name.
        /// </summary>
        private static bool VerifyFileNameFormat(string fileName)
        {
            if(fileName[0] == TOOLBOX_IMAGE_PREFIX[0])
            {
                return VerifyToolboxFileNameFormat(fileName);
            }
            else if(fileName[0] == PORTAL_IMAGE_PREFIX[0])
            {
                return VerifyPortalFileNameFormat(fileName);
            }
            else if(fileName[0] == VERIFICATION_IMAGE_PREFIX[0])
            {
                return VerifyImageCaptureFileNameFormat(fileName);
            }
            else if(fileName[0] == TAMBOUR_IMAGE_PREFIX[0])
            {
                return VerifyTambourImageCaptureFileNameFormat(fileName);
            }
            else
            {
                return false;
            }
        }

        private static bool VerifyToolboxFileNameFormat(string fileName)
        {
            // 35 is "Dwr" plus two drawer digits plus "Open" plus 14 + 8 + 4; "Closed" adds 2. A
            // three-digit drawer pushes the length out of range.
            if(fileName.Length != 35 && fileName.Length != 35 + 2)
            {
                return false;
            }

            if(!fileName.StartsWith(TOOLBOX_IMAGE_PREFIX))
            {
                return false;
            }

            // Index 5 lies past "Dwr" and the two drawer digits; four characters match both "Open"
            // and the start of "Closed". The drawer digits themselves are not checked.
            string openOrClosed = fileName.Substring(5, 4);
            if(openOrClosed != "Open" && openOrClosed != "Clos")
            {
                return false;
            }

            if(!fileName.EndsWith(IMAGE_FILE_EXTENSION))
            {
                return false;
            }

            return true;
        }

        private static bool VerifyPortalFileNameFormat(string fileName)
        {
            // 3 + 8 + 14 + 4, so exactly 29 characters.
            if(fileName.Length != PORTAL_IMAGE_PREFIX.Length + EXPECTED_SERIAL_NUMBER_LENGTH + DATE_FORMAT_STRING.Length + IMAGE_FILE_EXTENSION.Length)
            {
                return false;
            }

            if(!fileName.StartsWith(PORTAL_IMAGE_PREFIX))
            {
                return false;
            }

            if(!fileName.EndsWith(IMAGE_FILE_EXTENSION))
            {
                return false;
            }

            return true;
        }

        private static bool VerifyImageCaptureFileNameFormat(string fileName)
        {
            // 14 + 8 + 4 + 3 + 2 = 31, so lengths 31 through 51 pass this first check.
            int minLength = DATE_FORMAT_STRING.Length + EXPECTED_SERIAL_NUMBER_LENGTH + IMAGE_FILE_EXTENSION.Length + 3 /*'V', 'T', and '_'*/ + 2 /*tool ID and verification ID should have at least one digit*/;
            if(fileName.Length < minLength || fileName.Length > minLength + 20)
            {
                return false;
            }

            if(!fileName.StartsWith(VERIFICATION_IMAGE_PREFIX))
            {
                return false;
            }

            // Make sure that tool Id and Verification Id are valid integers
            const int toolIdIndex = 1;
            // The first 'T' splits the two numbers, and the text between 'V' and that 'T' must
            // parse as an int.
            int idSplitIndex = fileName.IndexOf('T');
            if(idSplitIndex < 0)
            {
                return false;
            }

            // A missing number, as in "VT5_", gives an empty substring, which TryParse rejects.
            if(!int.TryParse(fileName.Substring(toolIdIndex, idSplitIndex - toolIdIndex), out int _))
            {
                return false;
            }

            int verificationIdIndex = idSplitIndex + 1;
            // The first underscore ends the second number; everything after it must be exactly
            // timestamp, serial and extension.
            int underlineIndex = fileName.IndexOf('_');
            if(underlineIndex < 0)
            {
                return false;
            }

            if(!int.TryParse(fileName.Substring(verificationIdIndex, underlineIndex - verificationIdIndex), out int _))
            {
                return false;
            }

            // Make sure that timestamp(!) and serial# are valid lengths
            if(fileName.Length - underlineIndex - 1 != DATE_FORMAT_STRING.Length + EXPECTED_SERIAL_NUMBER_LENGTH + IMAGE_FILE_EXTENSION.Length)
            {
                return false;
            }

            if(!fileName.EndsWith(IMAGE_FILE_EXTENSION))
            {
                return false;
            }

            return true;
        }

        private static bool VerifyTambourImageCaptureFileNameFormat(string fileName)
        {
            int tambourPrefixLength;
            // Only "TB", "TA" and "TX" pass here; a bare "T" or any other second letter is
            // rejected.
            if(fileName.StartsWith(TAMBOUR_BEFORE_IMAGE_PREFIX))
            {
                tambourPrefixLength = TAMBOUR_BEFORE_IMAGE_PREFIX.Length;
            }
            else if(fileName.StartsWith(TAMBOUR_AFTER_IMAGE_PREFIX))
            {
                tambourPrefixLength = TAMBOUR_AFTER_IMAGE_PREFIX.Length;
            }
            else if(fileName.StartsWith(TAMBOUR_UNKNOWN_IMAGE_PREFIX))
            {
                tambourPrefixLength = TAMBOUR_UNKNOWN_IMAGE_PREFIX.Length;
            }
            else
            {
                return false;
            }

            // With a two-letter prefix this is 14 + 8 + 4 + 2 + 2 = 30, so lengths 30 through 40
            // pass.
            int minLength = DATE_FORMAT_STRING.Length + EXPECTED_SERIAL_NUMBER_LENGTH + IMAGE_FILE_EXTENSION.Length + tambourPrefixLength + 2 /* tool ID should have at least one digit */;
            if(fileName.Length < minLength || fileName.Length > minLength + 10)
            {
                return false;
            }

            int toolIdIndex = tambourPrefixLength;
            // The first underscore ends the tool ID, which starts right after the prefix; "TB5_"
            // yields "5".
            int idSplitIndex = fileName.IndexOf('_');
            if(idSplitIndex < 0)
            {
                return false;
            }

            if(!int.TryParse(fileName.Substring(toolIdIndex, idSplitIndex - toolIdIndex), out _))
            {
                return false;
            }

            // Make sure that timestamp(!) and serial# are valid lengths
            if(fileName.Length - idSplitIndex - 1 != DATE_FORMAT_STRING.Length + EXPECTED_SERIAL_NUMBER_LENGTH + IMAGE_FILE_EXTENSION.Length)
            {
                return false;
            }

            if(!fileName.EndsWith(IMAGE_FILE_EXTENSION))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does not verify the name first; it relies only on the offset helper, so an unrecognized
        /// name can throw. The result is baseDirectory/yyyy/MM/ plus a third segment.
        /// </summary>
        public static string GetDirectoryPathFromFileName(string fileName, string baseDirectory)
        {
            int yearStart = GetYearPositionOffsetFromArchiveImageFilename(fileName);

            string year = fileName.Substring(yearStart, 4);
            string month = fileName.Substring(yearStart + 4, 2);
            // The third segment starts after the whole 14-digit timestamp and runs to the first
            // '.', so it holds the text between the timestamp and the extension.
            string day = fileName.Substring(yearStart + DATE_FORMAT_STRING.Length, fileName.IndexOf('.') - (yearStart + DATE_FORMAT_STRING.Length));

            return Path.Combine(baseDirectory, year, month, day);
        }

        public static DateTime? GetDateFromArchiveImageFileName(string fileName)
        {
            // The format check runs first, so malformed names give null instead of reaching the
            // substring and parse.
            if(!VerifyFileNameFormat(fileName))
            {
                return null;
            }

            // Parse the date
            int dateStart = GetYearPositionOffsetFromArchiveImageFilename(fileName);
            string dateTimeStr = fileName.Substring(dateStart, DATE_FORMAT_STRING.Length);

            try
            {
                // Text of the right length that is not a real date, such as month 13, makes
                // ParseExact throw, and the catch turns that into null.
                return DateTime.ParseExact(dateTimeStr, DATE_FORMAT_STRING, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        public static List<string> GetAllArchiveImageNames()
        {
            // Returns the full path of every file under the archive image directory and its
            // subfolders. It applies no filter on extension or name format.
            return Directory.GetFiles(new FileTypesLocator(FileTypes.ArchiveImage, false).Directory, "*.*", SearchOption.AllDirectories).ToList();
        }
    }
}
