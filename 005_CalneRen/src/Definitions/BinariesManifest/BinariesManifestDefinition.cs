/*
 * Reads the binaries manifest XML into two lists of image descriptions, one for firmware and one
 * for bootloaders. Parse loads the file into an XPathDocument, steps onto the document element and
 * hands it to ProcessBinaries, which walks that element's children and sends the Firmwares and
 * Bootloaders sections on. Each section method walks its own children and builds one definition
 * per matching element through ProcessFirmware or ProcessBootloader. It then replaces the matching
 * property with the finished list. Every level works on a cloned navigator, so the caller's
 * sibling walk keeps its place.
 */
using CalneRen.Infrastructure.Interfaces;
using ProtocolsLibrary.MIDALOR;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;

namespace CalneRen.Definitions.BinariesManifest
{
    /// <summary>
    /// Instances come only from Parse, which meets the static IDefinitionFile contract; the private
    /// constructor means no caller can create an unparsed instance.
    /// </summary>
    public class BinariesManifestDefinition : IDefinitionFile<BinariesManifestDefinition>
    {
        public IEnumerable<BootloaderBinaryDefinition> BootloaderBinaries { get; private set; }
        public IEnumerable<FirmwareBinaryDefinition> FirmwareBinaries { get; private set; }

        /// <summary>
        /// Both lists start empty, so a manifest lacking a Firmwares or Bootloaders section yields
        /// an empty sequence rather than null.
        /// </summary>
        private BinariesManifestDefinition()
        {
            BootloaderBinaries = new List<BootloaderBinaryDefinition>();
            FirmwareBinaries = new List<FirmwareBinaryDefinition>();
        }


        /// <summary>
        /// Throws when the path does not exist. XML and value errors from the helpers propagate
        /// unchanged, so a partly bad manifest never comes back as a half-filled object.
        /// </summary>
        public static BinariesManifestDefinition Parse(string filePath)
        {
            var binariesManifest = new BinariesManifestDefinition();

            if (File.Exists(filePath))
            {
                XPathDocument doc = new XPathDocument(filePath);
                var nav = doc.CreateNavigator();
                // Moves from the root node onto the document element; ProcessBinaries then
                // descends one more level to reach the section elements.
                nav.MoveToFirstChild();
                binariesManifest.ProcessBinaries(nav);
            }
            else
            {
                throw new Exception("Missing BinariesManifest file");
            }
            return binariesManifest;
        }

        private void ProcessBinaries(XPathNavigator xPathNavigator)
        {
            // Starts at the first child of the document element and visits each sibling.
            // Non-element nodes such as text or comments are skipped, and unknown element names
            // are ignored.
            xPathNavigator.MoveToFirstChild();
            do
            {
                if (xPathNavigator.NodeType == XPathNodeType.Element)
                {
                    switch (xPathNavigator.LocalName)
                    {
                        case "Firmwares":
                            // Passes a clone so the section walk moves its own cursor, while this
                            // loop continues from the Firmwares element to its next sibling.
                            ProcessFirmwares(xPathNavigator.Clone());
                            break;
                        case "Bootloaders":
                            ProcessBootloaders(xPathNavigator.Clone());
                            break;
                    }
                }
            } while (xPathNavigator.MoveToNext());
        }
        private void ProcessFirmwares(XPathNavigator xPathNavigator)
        {
            var firmwaresList = new List<FirmwareBinaryDefinition>();

            xPathNavigator.MoveToFirstChild();
            do
            {
                if (xPathNavigator.NodeType == XPathNodeType.Element)
                {
                    if (xPathNavigator.LocalName == "Firmware")
                    {
                        firmwaresList.Add(ProcessFirmware(xPathNavigator.Clone()));
                    }
                }
            } while (xPathNavigator.MoveToNext());
            // Assigns the whole list at once, so a second Firmwares section replaces the first
            // rather than extending it.
            FirmwareBinaries = firmwaresList;
        }
        /// <summary>
        /// Fills one firmware description from its child elements. Children may come in any order,
        /// unknown ones are skipped, and a repeated one overwrites the earlier value.
        /// </summary>
        private FirmwareBinaryDefinition ProcessFirmware(XPathNavigator xPathNavigator)
        {
            var firmwareBinary = new FirmwareBinaryDefinition();
            xPathNavigator.MoveToFirstChild();
            do
            {
                if (xPathNavigator.NodeType == XPathNodeType.Element)
                {
                    switch (xPathNavigator.LocalName)
                    {
                        case "FileName":
                            // Falls back to an empty string when the element has no text node,
                            // matching the constructor default.
                            firmwareBinary.FileName = xPathNavigator?.SelectSingleNode("./text()")?.Value ?? string.Empty;
                            break;
                        case "HardwareID":
                            // Enum.Parse matches the text against HardwareID member names
                            // case-sensitively, or accepts a number, and throws ArgumentException
                            // otherwise.
                            firmwareBinary.HardwareID = Enum.Parse<HardwareID>(xPathNavigator.SelectSingleNode("./text()").Value);
                            break;
                        case "ModelID":
                            firmwareBinary.ModelID = Enum.Parse<ModelID>(xPathNavigator.SelectSingleNode("./text()").Value);
                            break;
                        case "Version":
                            // Reads the version from attributes: majorVersion="2" minorVersion="5"
                            // gives (2, 5). A missing attribute comes back as an empty string,
                            // which Convert.ToInt32 rejects with a FormatException.
                            firmwareBinary.Version = (Convert.ToInt32(xPathNavigator.GetAttribute("majorVersion", "")), Convert.ToInt32(xPathNavigator.GetAttribute("minorVersion", "")));
                            break;
                        case "PairedBootloader":
                            // Read from the same two attributes as Version, here on the
                            // PairedBootloader element.
                            firmwareBinary.PairedBootloader = (Convert.ToInt32(xPathNavigator.GetAttribute("majorVersion", "")), Convert.ToInt32(xPathNavigator.GetAttribute("minorVersion", "")));
                            break;
                        case "CRC":
                            // The CRC text is parsed as a decimal Int32, e.g. "4660"; CalneRenDM
                            // later compares it with a CRC16 computed over the image bytes.
                            firmwareBinary.CRC = Convert.ToInt32(xPathNavigator.SelectSingleNode("./text()").Value);
                            break;
                    }
                }
            } while (xPathNavigator.MoveToNext());
            return firmwareBinary;
        }
        private void ProcessBootloaders(XPathNavigator xPathNavigator)
        {
            var bootloadersList = new List<BootloaderBinaryDefinition>();

            xPathNavigator.MoveToFirstChild();
            do
            {
                if (xPathNavigator.NodeType == XPathNodeType.Element)
                {
                    if (xPathNavigator.LocalName == "Bootloader")
                    {
                        bootloadersList.Add(ProcessBootloader(xPathNavigator.Clone()));
                    }
                }
            } while (xPathNavigator.MoveToNext());
            // Same replace-on-assign rule as for FirmwareBinaries.
            BootloaderBinaries = bootloadersList;
        }
        /// <summary>
        /// Mirrors ProcessFirmware, minus the PairedBootloader field.
        /// </summary>
        private BootloaderBinaryDefinition ProcessBootloader(XPathNavigator xPathNavigator)
        {
            var bootloaderBinary = new BootloaderBinaryDefinition();
            xPathNavigator.MoveToFirstChild();
            do
            {
                if (xPathNavigator.NodeType == XPathNodeType.Element)
                {
                    switch (xPathNavigator.LocalName)
                    {
                        case "FileName":
                            bootloaderBinary.FileName = xPathNavigator.SelectSingleNode("./text()").Value;
                            break;
                        case "HardwareID":
                            bootloaderBinary.HardwareID = Enum.Parse<HardwareID>(xPathNavigator.SelectSingleNode("./text()").Value);
                            break;
                        case "ModelID":
                            // Parses into BootloaderModelID, a separate enum from the firmware
                            // ModelID, so bootloader model names are checked against their own
                            // set.
                            bootloaderBinary.ModelID = Enum.Parse<BootloaderModelID>(xPathNavigator.SelectSingleNode("./text()").Value);
                            break;
                        case "Version":
                            bootloaderBinary.Version = (Convert.ToInt32(xPathNavigator.GetAttribute("majorVersion", "")), Convert.ToInt32(xPathNavigator.GetAttribute("minorVersion", "")));
                            break;
                        case "CRC":
                            bootloaderBinary.CRC = Convert.ToInt32(xPathNavigator.SelectSingleNode("./text()").Value);
                            break;
                    }
                }
            } while (xPathNavigator.MoveToNext());
            return bootloaderBinary;
        }
    }
}
