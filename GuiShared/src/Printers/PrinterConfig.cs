/*
 * Describes configured printers and maps printer types to device parameters and capabilities.
 * PrinterConfig is XML-serializable, with the enum stored through an int property. The extension
 * methods switch on the three known printer types to give the label or receipt slot, the allowed
 * location type, and ZPL versus System.Drawing output. Every switch throws NotImplementedException
 * for any other enum value, so a new printer type has to be added to each switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Common;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.Printers
{
    [Serializable]
    public class PrinterConfig
    {
        public string Name { get; set; }
        /// <summary>
        /// XmlSerializer writes this int because Type is marked XmlIgnore. The setter casts without
        /// a range check, so an unknown number loads without error and only fails later in the
        /// helper switches.
        /// </summary>
        public int TypeInt
        {
            get => (int)Type;
            set => Type = (SupportedPrinterTypes)value;
        }

        [XmlIgnore]
        public SupportedPrinterTypes Type { get; set; }
    }

    public static class SupportedPrinterTypesHelpers
    {
        /// <summary>
        /// Applies printers in list order, so a later printer of the same kind overwrites an
        /// earlier one. For example, two receipt printers leave only the second in PrinterReceipt.
        /// </summary>
        public static void UpdatePrinters(this WcfDeviceParameters parameters, List<PrinterConfig> printers)
        {
            printers.ForEach(p => parameters.UpdatePrinter(p.Name, p.Type));
        }

        public static void UpdatePrinter(this WcfDeviceParameters parameters, string name, SupportedPrinterTypes type)
        {
            // The NameId carries the enum's integer value as its id, alongside the printer name.
            NameId pnid = new NameId((int)type, name);

            switch (type)
            {
                case SupportedPrinterTypes.Label_Zebra:
                    parameters.PrinterLabel = pnid;
                    break;
                case SupportedPrinterTypes.Receipt_Zebra:
                // Both receipt kinds share the single receipt slot on the device parameters.
                case SupportedPrinterTypes.Receipt_Generic:
                    parameters.PrinterReceipt = pnid;
                    break;
                default:
                    throw new NotImplementedException(type.ToString());
            }
        }

        /// <summary>
        /// IsLabel already throws for an unknown type, so the final throw is reached only by a
        /// known type that is neither label nor receipt.
        /// </summary>
        public static ParameterNamesDevice GetParameterNamesDevice(this SupportedPrinterTypes type)
        {
            if (type.IsLabel()) return ParameterNamesDevice.PrinterLabel;
            if (type.IsReceipt()) return ParameterNamesDevice.PrinterReceipt;

            throw new NotImplementedException(type.ToString());
        }

        public static bool IsLabel(this SupportedPrinterTypes type)
        {
            switch (type)
            {
                case SupportedPrinterTypes.Label_Zebra:
                    return true;
                case SupportedPrinterTypes.Receipt_Zebra:
                case SupportedPrinterTypes.Receipt_Generic:
                    return false;
                default:
                    throw new NotImplementedException(type.ToString());
            }
        }

        public static bool IsReceipt(this SupportedPrinterTypes type)
        {
            switch (type)
            {
                case SupportedPrinterTypes.Label_Zebra:
                    return false;
                case SupportedPrinterTypes.Receipt_Zebra:
                case SupportedPrinterTypes.Receipt_Generic:
                    return true;
                default:
                    throw new NotImplementedException(type.ToString());
            }
        }

        /// <summary>
        /// Each type is allowed at exactly one location type. For example, Receipt_Generic maps to
        /// PortableLoanCart, so IsSupported(Receipt_Generic, LoanBox) returns false.
        /// </summary>
        public static bool IsSupported(this SupportedPrinterTypes type, LocationTypes locType)
        {
            List<LocationTypes> supportedLocations;
            switch (type)
            {
                case SupportedPrinterTypes.Label_Zebra:
                    supportedLocations = new List<LocationTypes>
                    {
                        LocationTypes.Cart,
                    };
                    break;
                case SupportedPrinterTypes.Receipt_Zebra:
                    supportedLocations = new List<LocationTypes>
                    {
                        LocationTypes.LoanBox,
                    };
                    break;
                case SupportedPrinterTypes.Receipt_Generic:
                    supportedLocations = new List<LocationTypes>
                    {
                        LocationTypes.PortableLoanCart,
                    };
                    break;
                default:
                    throw new NotImplementedException(type.ToString());
            }

            return supportedLocations.Contains(locType);
        }

        /// <summary>
        /// For the three known types this is the opposite of SupportsSystemDrawing: both Zebra
        /// kinds take ZPL and the generic receipt printer does not.
        /// </summary>
        public static bool SupportsZpl(this SupportedPrinterTypes type)
        {
            switch (type)
            {
                case SupportedPrinterTypes.Label_Zebra:
                case SupportedPrinterTypes.Receipt_Zebra:
                    return true;
                case SupportedPrinterTypes.Receipt_Generic:
                    return false;
                default:
                    throw new NotImplementedException(type.ToString());
            }
        }

        public static bool SupportsSystemDrawing(this SupportedPrinterTypes type)
        {
            switch (type)
            {
                case SupportedPrinterTypes.Label_Zebra:
                case SupportedPrinterTypes.Receipt_Zebra:
                    return false;
                case SupportedPrinterTypes.Receipt_Generic:
                    return true;
                default:
                    throw new NotImplementedException(type.ToString());
            }
        }
    }
}
