/*
 * Validates a tool record field by field and gathers every failure in one list. Tag, colour tag
 * and customer ID are checked through the database against other tools. On a service database,
 * another tool at the same device location holding the colour tag or customer ID is accepted, and
 * the tag check hands TagValidator a predicate built the same way. Quantity rules depend on the
 * master tool's issue behavior, while the serial number and two user fields have only length
 * limits.
 */
using System.Data.Common;
using System.Collections.Generic;
using Database.Getters;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlSystem.Interfaces;
using Common;

namespace Database.Validators
{
    public static class WcfToolValidator
    {
        public const int TOOL_SERIALNUMBER_MAX_LENGTH = 255;
        public const int TOOL_CUSTOMERID_MAX_LENGTH = 255;
        public const int TOOL_USERDEFINEDFIELD_MAX_LENGTH = 255;

        public static List<ValidationError> Validate(this WcfTool item, DbConnection dbConnection, bool isServiceDb, IUserDefinedFieldCacheProvider udfCache)
        {
            var errors = new List<ValidationError>();

            item.CleanUpStringProperties();

            if (!ValidateTag(item.Tag, item.ID, item.DeviceLocationID, dbConnection, isServiceDb, out ValidationError error))
            {
                errors.Add(error);
            }

            if (!ValidateColorTag(item.ColorTag, item.ID, item.DeviceLocationID, dbConnection, isServiceDb, out error))
            {
                errors.Add(error);
            }
            var master = new WcfMasterToolGetter(dbConnection, udfCache).GetByPrimaryKey(item.MasterToolID);

            // When the master tool is not found, Fixed is assumed, which makes the quantity check
            // pass for any value.
            var issueBehavior = master?.IssueBehavior ?? IssueBehavior.Fixed;
            if (!ValidateQuantity(issueBehavior, item.Quantity, item.ID, out error))
            {
                errors.Add(error);
            }

            if (!ValidateCustomerId(item, dbConnection, isServiceDb, out error))
            {
                errors.Add(error);
            }

            if (!ValidateSerialNumber(item.ID, item.SerialNumber, out error))
            {
                errors.Add(error);
            }

            if (item.User01 != null && item.User01.Length > TOOL_USERDEFINEDFIELD_MAX_LENGTH)
            {
                errors.Add(new ValidationError(item.ID, ValidationErrorTypes.TooLong, FieldTypes.Tool_User01, item.User01));
            }

            if (item.User02 != null && item.User02.Length > TOOL_USERDEFINEDFIELD_MAX_LENGTH)
            {
                errors.Add(new ValidationError(item.ID, ValidationErrorTypes.TooLong, FieldTypes.Tool_User01, item.User02));
            }

            return errors;
        }

        public static bool ValidateTag(string newTag, int toolId, int deviceLocationId, DbConnection dbConnection, bool isServiceDb, out ValidationError error)
        {
            // The predicate is false for a tag already held by this tool. Otherwise it is true,
            // except on a service database, where the tag must also have no tool or belong to a
            // tool at a different device location.
            return TagValidator.ValidateTag(newTag, toolId, dbConnection, (existingTag) =>
               {
                   return existingTag.ToolId != toolId &&
                       (!isServiceDb || existingTag.ToolId == null || new WcfToolGetter(dbConnection).GetByPrimaryKey(existingTag.ToolId.Value).DeviceLocationID != deviceLocationId);
               }, out error);
        }

        public static bool ValidateColorTagValueOnly(int colorTag, int toolId, out ValidationError error)
        {
            error = null;
            // Format "X" gives uppercase hex without leading zeros, so 0x1234567 becomes
            // "1234567". A negative value gives eight digits and so fails the length rule.
            var colorTagHex = colorTag.ToString("X");

            // The hex form must have exactly seven digits. 0xFFFFFF has six and 0x10000000 has
            // eight, so both fail.
            if (colorTagHex.Length != 7)
            {
                error = new ValidationError(toolId, ValidationErrorTypes.InvalidValue, FieldTypes.Tool_ColorTag, colorTagHex);
                return false;
            }
            if (colorTagHex[0] == '4' || colorTagHex[colorTagHex.Length - 1] == '3')
            {
                error = new ValidationError(toolId, ValidationErrorTypes.InvalidValue, FieldTypes.Tool_ColorTag, colorTagHex);
                return false;
            }
            // No digit may equal its neighbour: "1234567" passes, while "1224567" fails at the two
            // 2s.
            for (int i = 0; i < colorTagHex.Length - 1; i++)
            {
                if (colorTagHex[i] == colorTagHex[i + 1])
                {
                    error = new ValidationError(toolId, ValidationErrorTypes.InvalidValue, FieldTypes.Tool_ColorTag, colorTagHex);
                    return false;
                }
            }
            return true;
        }

        public static bool ValidateColorTag(int? colorTag, int toolId, int deviceLocationId, DbConnection dbConnection, bool isServiceDb, out ValidationError error)
        {
            error = null;
            if (colorTag != null)
            {
                if (!ValidateColorTagValueOnly(colorTag.Value, toolId, out error))
                {
                    return false;
                }

                // The value check runs before this lookup, so a malformed tag never reaches the
                // database.
                var otherToolIdUsingTheColorTag = new ToolsDb(dbConnection, isServiceDb).GetToolIdFromColorTag(colorTag.Value);
                if (otherToolIdUsingTheColorTag != null && otherToolIdUsingTheColorTag != toolId)
                {
                    // On a service database, tools at one device location may share a colour tag.
                    // The other tool is looked up only in this case.
                    if (isServiceDb)
                    {
                        var otherToolUsingTheColorTag = new WcfToolGetter(dbConnection).GetByPrimaryKey(otherToolIdUsingTheColorTag.Value);
                        if (otherToolUsingTheColorTag.DeviceLocationID == deviceLocationId)
                        {
                            return true;
                        }
                    }

                    // The error carries the ID of the tool already holding the colour tag, and the
                    // tag in hex.
                    error = new ValidationError(toolId, FieldTypes.Tool_ColorTag, otherToolIdUsingTheColorTag.Value, colorTag.Value.ToString("X"));
                    return false;
                }
            }
            return true;
        }

        public static bool ValidateQuantity(IssueBehavior issueBehavior, decimal quantity, int toolId, out ValidationError error)
        {
            error = null;
            // Fixed items skip every quantity rule, so even a negative quantity passes.
            if (issueBehavior == IssueBehavior.Fixed)
            {
                return true;
            }

            // Zero is accepted, and only values below zero fail here.
            if (quantity < 0)
            {
                error = new ValidationError(toolId, ValidationErrorTypes.InvalidValue, FieldTypes.Tool_Quantity, quantity.ToString(), "> 0");
                return false;
            }

            // Consumable quantities must be whole: 3.0 % 1 is 0 and passes, while 2.5 % 1 is 0.5
            // and gives WrongFormat. Other non-fixed behaviors accept fractions.
            if (issueBehavior == IssueBehavior.Consumable && quantity % 1 != 0)
            {
                error = new ValidationError(toolId, ValidationErrorTypes.WrongFormat, FieldTypes.Tool_Quantity, quantity.ToString());
                return false;
            }
            return true;
        }

        public static bool ValidateCustomerId(WcfTool item, DbConnection dbConnection, bool isServiceDb, out ValidationError error)
        {
            // Overload that reads the ID, customer ID and device location from the tool.
            return ValidateCustomerId(item.ID, item.CustomerID, item.DeviceLocationID, dbConnection, isServiceDb, out error);
        }

        public static bool ValidateCustomerId(int toolId, string customerId, int deviceLocationId, DbConnection dbConnection, bool isServiceDb, out ValidationError error)
        {
            error = null;
            if (customerId != null)
            {
                // Length is checked before the database lookup, so an overlong ID gives only the
                // TooLong error.
                if (customerId.Length > TOOL_CUSTOMERID_MAX_LENGTH)
                {
                    error = new ValidationError(toolId, ValidationErrorTypes.TooLong, FieldTypes.Tool_CustomerId, customerId);
                    return false;
                }

                var existingTool = new WcfToolGetter(dbConnection).GetByCustomerId(customerId);
                // A match on this same tool is no clash. On a service database, a tool at the same
                // device location is no clash either.
                if (existingTool != null && existingTool.ID != toolId && (!isServiceDb || existingTool.DeviceLocationID != deviceLocationId))
                {
                    error = new ValidationError(toolId, FieldTypes.Tool_CustomerId, existingTool.ID, customerId);
                    return false;
                }
            }
            return true;
        }

        public static bool ValidateSerialNumber(int toolId, string serialNumber, out ValidationError error)
        {
            error = null;
            // A null serial number passes. Only the length is checked, up to 255 characters.
            if (serialNumber != null && serialNumber.Length > TOOL_SERIALNUMBER_MAX_LENGTH)
            {
                error = new ValidationError(toolId, ValidationErrorTypes.TooLong, FieldTypes.Tool_SerialNumber, serialNumber);
                return false;
            }
            return true;
        }
    }
}
