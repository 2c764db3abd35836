/*
 * Decodes, checks and re-encodes a product code held in the 22-byte ProductID buffer. The first 18
 * characters carry 90 bits of fields, five bits each through Lookup, and the characters after them
 * are stored one byte each. The string constructor fills ProductID and accepts it only if a CRC
 * over the buffer, taken with the CRC field zeroed, matches the stored field. ToString writes that
 * CRC back and emits the string again. Numeric fields go through GetField and SetField, which XOR
 * with MagicCode, and the indexer, GetProductSettings and GetFeaturesString present them as text
 * or XML.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Xml;


namespace DorbeVio.ATAConnector
{
    public class ProductCode
    {
        /// <summary>
        /// File version of the executing assembly, shared by all instances, filled lazily by
        /// GetProductSettings(bool) and left empty if the lookup fails.
        /// </summary>
        static private string versionInfo = String.Empty;

        /// <summary>
        /// XOR mask used by GetField and SetField; for example SetField(CRC, 16, MagicCode) stores
        /// all zeros, and a later GetField(CRC, 16) returns 0xDE27.
        /// </summary>
        private UInt32 MagicCode = 0x8432DE27;

        /// <summary>
        /// Bit offsets inside ProductID; everything below CustomerId (bit 90) travels as 18
        /// five-bit characters, and ServerId starts 32 bits after CustomerId, at bit 122.
        /// </summary>
        protected enum FieldOffsets
        {
            BitLayout = 0,
            MaxClients = 8,
            ConnectorType = 26,
            CallHome = 43,
            ScriptManagement = 45,
            Provisioning = 47,
            Export = 48,
            Expiration = 56,
            ExpirationType = 72,
            CRC = 74,
            CustomerId = 90,
            ServerId = CustomerId + (4 * 8)
        }

        /// <summary>
        /// Widths in bits, paired with FieldOffsets by name; for example MaxClients spans bits 8 to
        /// 25.
        /// </summary>
        protected enum FieldSizes
        {
            BitLayout = 8,
            Features = 48,
            MaxClients = 18,
            ConnectorType = 5,
            Unused_part_one = 11,
            CallHome = 1,
            Unused_part_two = 1,
            ScriptManagement = 1,
            Provisioning = 1,
            Export = 1,
            Unused = 7,
            Expiration = 16,
            ExpirationType = 2,
            CRC = 16,
            CustomerId = 32,
            ServerId = 48

        }

        protected byte[] ProductID = new byte[22];

        /// <summary>
        /// Index is the 5-bit value; O, Q, V and Z are absent, which is why the constructor turns
        /// 'O' into '0'.
        /// </summary>
        private char[] Lookup = {'0','1','2','3','4','5','6','7','8','9','A','B','C','D','E','F',
                                  'G','H','I','J','K','L','M','N','P','R','S','T','U','W','X','Y'};


        /// <summary>
        /// BitMask[n] has the low n bits set, for n from 0 to 32.
        /// </summary>
        private UInt32[] BitMask = {
                                           (UInt32)0x0,
                                           (UInt32)0x1,
                                           (UInt32)0x3,
                                           (UInt32)0x7,
                                           (UInt32)0xF,
                                           (UInt32)0x1F,
                                           (UInt32)0x3F,
                                           (UInt32)0x7F,
                                           (UInt32)0xFF,
                                           (UInt32)0x1FF,
                                           (UInt32)0x3FF,
                                           (UInt32)0x7FF,
                                           (UInt32)0xFFF,
                                           (UInt32)0x1FFF,
                                           (UInt32)0x3FFF,
                                           (UInt32)0x7FFF,
                                           (UInt32)0xFFFF,
                                           (UInt32)0x1FFFF,
                                           (UInt32)0x3FFFF,
                                           (UInt32)0x7FFFF,
                                           (UInt32)0xFFFFF,
                                           (UInt32)0x1FFFFF,
                                           (UInt32)0x3FFFFF,
                                           (UInt32)0x7FFFFF,
                                           (UInt32)0xFFFFFF,
                                           (UInt32)0x1FFFFFF,
                                           (UInt32)0x3ffffff,
                                           (UInt32)0x7ffffff,
                                           (UInt32)0xfffffff,
                                           (UInt32)0x1fffffff,
                                           (UInt32)0x3fffffff,
                                           (UInt32)0x7fffffff,
                                           (UInt32)0xffffffff};

        /// <summary>
        /// ProductID stays all zeros, so GetField returns the low bits of MagicCode for each field
        /// rather than zero.
        /// </summary>
        public ProductCode()
        {
        }

        /// <summary>
        /// Expects 18 field characters in dash-separated groups of six, then the byte-stored IDs,
        /// as ToString emits them; any exception, including a null ID, one shorter than 20
        /// characters or a CRC mismatch, becomes 'Invalid Product ID'.
        /// </summary>
        public ProductCode(string ID)
        {
            try
            {
                ID = ID.ToUpper();
                // Only the first 20 characters (18 field characters plus two dashes) are mapped,
                // because the byte-stored IDs after them may hold a real 'O'.
                ID = ID.Substring(0, 20).Replace("O", "0") + ID.Substring(20);

                int Offset = 0;
                for (int i = 0; i < ID.Length; i++)
                {
                    char Char = ID[i];
                    if (Char != '-')
                    {
                        if (Offset < (int)FieldOffsets.CustomerId)
                        {

                            for (int j = 0; j < 32; j++)
                            {
                                // A character not in Lookup writes nothing, leaving those five
                                // bits as they were, but Offset still advances.
                                if (Lookup[j] == Char)
                                {
                                    TalriVia.FB_BIT_FIELD.set_bit_field(ProductID, Offset, 5, (UInt64)j);
                                    break;
                                }
                            }
                            Offset += 5;
                        }
                        else
                        {
                            // The first byte-stored character lands at bit 98, so in
                            // ProductID[12], and each later one follows eight bits on.
                            if (Offset == (int)FieldOffsets.CustomerId)
                            {
                                Offset = (int)FieldOffsets.CustomerId + 8;
                            }
                            ProductID[Offset / 8] = (byte)Char;
                            Offset += 8;
                        }
                    }
                }

                // SetField XORs MagicCode with itself, zeroing the CRC field so the checksum
                // covers the buffer in the same state ToString computes it from; the field stays
                // zeroed after a successful parse.
                int CRC = GetField((int)FieldOffsets.CRC, (int)FieldSizes.CRC);
                SetField((int)FieldOffsets.CRC,(int)FieldSizes.CRC, (int)MagicCode);
                int calc_CRC = (int)TalriVia.Utils.calc_crc(ProductID) & 0xFFFF;
                if (CRC != calc_CRC)
                    throw new Exception("YUK");
            }
            catch
            {
                throw new Exception("Invalid Product ID");
            }
        }

        /// <summary>
        /// Create an XML representation of the licensed features
        /// </summary>
        public XmlNode GetProductSettings(bool includeKey)
        {
            // Calling ToString here also rewrites the CRC field in ProductID.
            XmlNode pNode = GetProductSettings();
            TalriVia.XmlDoc.AddElement(pNode, "Key", ToString());
            // The version is looked up once and cached; if the lookup throws, the field stays
            // empty and the next call tries again.
            lock (versionInfo)
            {
                if (String.IsNullOrEmpty(versionInfo))
                {
                    try
                    {
                        System.Diagnostics.FileVersionInfo version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                        versionInfo = version.FileVersion;
                    }
                    catch { }
                }
            }
            TalriVia.XmlDoc.AddElement(pNode, "Version", versionInfo);
            return pNode;
        }

        /// <summary>
        /// Create an XML representation of the licensed features
        /// </summary>
        public XmlNode GetProductSettings()
        {
            // The root ProductCode holds CustomerID, ServerID and Expiration, and the feature
            // flags go under a DorbeVioATAConnector child.
            XmlNode pNode = TalriVia.XmlDoc.AddElement(new XmlDocument(), "ProductCode");

            //  Customer ID
            string CustomerID = "";
            // Raw bytes from CustomerId / 8 are cast straight to chars; ServerID below does the
            // same with six bytes.
            for (int i = 0; i < 4; i++)
            {
                CustomerID += (char)ProductID[(int)FieldOffsets.CustomerId / 8 + i];
            }
            TalriVia.XmlDoc.AddElement(pNode, "CustomerID", CustomerID);

            //  Server ID
            string ServerID = "";
            for (int i = 0; i < 6; i++)
            {
                ServerID += (char)ProductID[(int)FieldOffsets.ServerId / 8 + i];
            }
            TalriVia.XmlDoc.AddElement(pNode, "ServerID", ServerID);

            //  Expiration
            DateTime Expiration = DateTime.Now;
            // Difference between the current culture's calendar year and the invariant calendar
            // year today, zero for Gregorian cultures.
            int YearOffset = Thread.CurrentThread.CurrentCulture.Calendar.GetYear(Expiration) - CultureInfo.InvariantCulture.Calendar.GetYear(Expiration);

            // Expiration's 16 bits hold month (bits 56-60), day (61-65) and a 6-bit year added to
            // 2000; a month or day of zero or out of range makes the DateTime constructor throw,
            // and the exception leaves this method.
            Expiration = new DateTime(GetField((int)FieldOffsets.Expiration + 10, 6) + YearOffset + 2000,
                                      GetField((int)FieldOffsets.Expiration, 5),
                                      GetField((int)FieldOffsets.Expiration + 5, 5));           

            TalriVia.XmlDoc.AddElement(pNode, "Expiration", Expiration.ToString("d"));

            GetDorbeVioHDFaxProductSettings(pNode);
            return pNode;
        }

        public String this[string field]
        {
            get
            {
                switch (field)
                {
                    case "CustomerID":
                        string CustomerID = "";
                        for (int i = 0; i < 4; i++)
                        {
                            CustomerID += (char)ProductID[(int)FieldOffsets.CustomerId / 8 + i];
                        }
                        return CustomerID;

                    case "ServerID":
                        string ServerID = "";
                        for (int i = 0; i < 6; i++)
                        {
                            ServerID += (char)ProductID[(int)FieldOffsets.ServerId / 8 + i];
                        }
                        return ServerID;

                    case "Expiration":
                        //  Get local time and apply the culture's calendar year offset
                        DateTime Expiration = DateTime.Now;
                        int YearOffset = Thread.CurrentThread.CurrentCulture.Calendar.GetYear(Expiration) - CultureInfo.InvariantCulture.Calendar.GetYear(Expiration);
                        Expiration = new DateTime(GetField((int)FieldOffsets.Expiration + 10, 6) + YearOffset + 2000,
                                                  GetField((int)FieldOffsets.Expiration, 5),
                                                  GetField((int)FieldOffsets.Expiration + 5, 5));
                        // Unlike the XML output's short date, this returns the full
                        // culture-dependent date and time.
                        return Expiration.ToString();

                    case "ExpirationType":
                        // Only 0 means Trial; 1, 2 and 3 all read as Subscription.
                        int ExpirationType = GetField((int)FieldOffsets.ExpirationType, (int)FieldSizes.ExpirationType);
                        if (ExpirationType == 0)
                            return "Trial";
                        else
                            return "Subscription";
                        
                    case "MaxClients":
                        return GetField((int)FieldOffsets.MaxClients, (int)FieldSizes.MaxClients).ToString();

                    case "ConnectorType":
                        // A defined value yields the enum member name, an undefined one its
                        // number.
                        return ((ConnectorType)GetField((int)FieldOffsets.ConnectorType, (int)FieldSizes.ConnectorType)).ToString();

                    case "CallHome":
                        if (GetField((int)FieldOffsets.CallHome, (int)FieldSizes.CallHome) == 1)
                        {
                            return "True";
                        }
                        else
                        {
                            return "False";
                        }

                    case "ScriptManagement":
                        if (GetField((int)FieldOffsets.ScriptManagement, (int)FieldSizes.ScriptManagement) == 1)
                        {
                            return "True";
                        }
                        else
                        {
                            return "False";
                        }

                    case "Provisioning":
                        if (GetField((int)FieldOffsets.Provisioning, (int)FieldSizes.Provisioning) == 1)
                        {
                            return "True";
                        }
                        else
                        {
                            return "False";
                        }

                    case "Export":
                        // Export is inverted relative to the other flags: a 0 bit reads as True.
                        if (GetField((int)FieldOffsets.Export, (int)FieldSizes.Export) == 0)
                        {
                            return "True";
                        }
                        else
                        {
                            return "False";
                        }
                    default:
                        return String.Empty;
                }
            }
        }


        /// <summary>
        /// Reassigning pNode only redirects the local parameter, so the flags land in the new child
        /// while the caller's node is unchanged.
        /// </summary>
        private void GetDorbeVioHDFaxProductSettings(XmlNode pNode)
        {
            pNode = TalriVia.XmlDoc.AddElement(pNode, "DorbeVioATAConnector");

            TalriVia.XmlDoc.AddElement(pNode, "MaxClients", GetField((int)FieldOffsets.MaxClients, (int)FieldSizes.MaxClients).ToString());

            TalriVia.XmlDoc.AddElement(pNode, "ConnectorType", ((ConnectorType)GetField((int)FieldOffsets.ConnectorType, (int)FieldSizes.ConnectorType)).ToString());

            if (GetField((int)FieldOffsets.CallHome, (int)FieldSizes.CallHome) == 1)
            {
                TalriVia.XmlDoc.AddElement(pNode, "CallHome", "True");
            }
            else
            {
                TalriVia.XmlDoc.AddElement(pNode, "CallHome", "False");
            }

            if (GetField((int)FieldOffsets.ScriptManagement, (int)FieldSizes.ScriptManagement) == 1)
            {
                TalriVia.XmlDoc.AddElement(pNode, "ScriptManagement", "True");
            }
            else
            {
                TalriVia.XmlDoc.AddElement(pNode, "ScriptManagement", "False");
            }

            if (GetField((int)FieldOffsets.Provisioning, (int)FieldSizes.Provisioning) == 1)
            {
                TalriVia.XmlDoc.AddElement(pNode, "Provisioning", "True");
            }
            else
            {
                TalriVia.XmlDoc.AddElement(pNode, "Provisioning", "False");
            }

            if (GetField((int)FieldOffsets.Export, (int)FieldSizes.Export) == 0)
            {
                TalriVia.XmlDoc.AddElement(pNode, "Export", "True");
            }
            else
            {
                TalriVia.XmlDoc.AddElement(pNode, "Export", "False");
            }

            int ExpirationType = GetField((int)FieldOffsets.ExpirationType, (int)FieldSizes.ExpirationType);
            if (ExpirationType == 0)
                TalriVia.XmlDoc.AddElement(pNode, "ExpirationType", "Trial");
            else
                TalriVia.XmlDoc.AddElement(pNode, "ExpirationType", "Subscription");
        }

        /// <summary>
        /// ThisFieldSize must be 0 to 32 to index BitMask; a 32-bit result above int.MaxValue comes
        /// out negative after the cast.
        /// </summary>
        public int GetField(int ThisFieldOffset, int ThisFieldSize)
        {
            UInt64 i = TalriVia.FB_BIT_FIELD.get_bit_field(ProductID, ThisFieldOffset, ThisFieldSize);
            int res = (int)(((uint)i ^ MagicCode) & BitMask[ThisFieldSize]);

            return res;
        }

        /// <summary>
        /// Each element becomes a line starting with CRLF, so the text begins with a line break;
        /// the DorbeVioATAConnector wrapper is flattened and its own name is not printed.
        /// </summary>
        public string GetFeaturesString()
        {
            int MaxLengthOfFeatureName;
            XmlNode pNode = GetProductSettings();
            string Product = "";

            // With these element names the longest is ScriptManagement, so every name is padded to
            // 16 characters.
            MaxLengthOfFeatureName = GetLongestFeatureTitle(pNode);

            foreach (XmlNode pChild in pNode.SelectNodes("*"))
            {
                if (pChild.Name == "DorbeVioATAConnector")
                {
                    foreach (XmlNode pSubChild in pChild.SelectNodes("*"))
                    {
                        Product += "\r\n" + Pad(pSubChild.Name, MaxLengthOfFeatureName) + "  " + pSubChild.InnerText;
                    }
                }
                else
                {
                    Product += "\r\n" + Pad(pChild.Name, MaxLengthOfFeatureName) + "  " + pChild.InnerText;
                }
            }
            return Product;
        }

        /// <summary>
        /// Padding below the title length, or more than Filler's length beyond it, makes Substring
        /// throw.
        /// </summary>
        public string Pad(string Title, int Padding)
        {
            string NewTitle;
            string Filler = "                                     ";

            NewTitle = Title + Filler.Substring(0, Padding - Title.Length);
            return NewTitle;
        }

        /// <summary>
        /// Descends into DorbeVioATAConnector instead of counting its name; an empty node gives 0
        /// and ties keep the first name.
        /// </summary>
        public int GetLongestFeatureTitle(XmlNode pNode)
        {
            string LongestString = "";

            foreach (XmlNode pChild in pNode.SelectNodes("*"))
            {
                if (pChild.Name == "DorbeVioATAConnector")
                {
                    foreach (XmlNode pSubChild in pChild.SelectNodes("*"))
                    {
                        if (pSubChild.Name.Length > LongestString.Length)
                        {
                            LongestString = pSubChild.Name;
                        }
                    }
                }
                else
                {
                    if (pChild.Name.Length > LongestString.Length)
                    {
                        LongestString = pChild.Name;
                    }
                }
            }
            return LongestString.Length;
        }


        /// <summary>
        /// XORs with MagicCode before writing, so GetField on the same field returns the value
        /// masked to its width.
        /// </summary>
        protected void SetField(int ThisFieldOffset, int ThisFieldSize, int ThisValue)
        {
            UInt64 ShiftedValue = (UInt64)(UInt32)(ThisValue ^ (int)MagicCode);
            TalriVia.FB_BIT_FIELD.set_bit_field(ProductID, ThisFieldOffset, ThisFieldSize, ShiftedValue);
        }

        /// <summary>
        /// Stores a fresh CRC in ProductID as a side effect: the field is zeroed, the CRC is taken
        /// over the buffer, and its low 16 bits are written through SetField.
        /// </summary>
        public override String ToString()
        {
            string Product = "";

            SetField((int)FieldOffsets.CRC, (int)FieldSizes.CRC, (int)MagicCode);
            int CRC_calc = (int)TalriVia.Utils.calc_crc(ProductID) & 0xFFFF;

            SetField((int)FieldOffsets.CRC, (int)FieldSizes.CRC, CRC_calc);

            int length = (int)FieldOffsets.CustomerId;
            int j = 0;

            // 90 / 5 = 18 field characters; j counts within a group, and a dash goes in before
            // every seventh character.
            for (int i = 0; i < length; i += 5)
            {
                if (j++ == 6)
                {
                    Product += "-";
                    j = 1;
                }
                int info = (int)TalriVia.FB_BIT_FIELD.get_bit_field(ProductID, i, 5);
                Product += Lookup[info];
            }

            // The result is 18 + 2 dashes + 1 + 4 CustomerId bytes + 1 + 6 ServerId bytes, or 32
            // characters.
            Product += "-";
            for (int i = 0; i < (int)FieldSizes.CustomerId / 8; i++)
            {
                Product += (char)ProductID[((int)FieldOffsets.CustomerId / 8) + i];
            }

            Product += "-";
            for (int i = 0; i < (int)FieldSizes.ServerId / 8; i++)
            {
                Product += (char)ProductID[((int)FieldOffsets.ServerId / 8) + i];
            }
            return Product;
        }
    }

}
