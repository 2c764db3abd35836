/*
 * Decodes, checks and re-encodes an SDK key in the 20-byte ProductID buffer. Twelve characters
 * from sdk_lookup_0_through_31 carry 60 bits of fields, five bits each, and the IDs follow one
 * byte per character. The constructor then toggles an XOR scramble on bytes 2 to 6 and compares
 * bytes 0-1 with calc_ProductID_crc. ToString writes the CRC and scrambles, encodes, then
 * scrambles again to restore the buffer. GetField here applies no XOR mask.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Xml;
using System.Text;
using TalriVia;

namespace TalriVia.SDK
{
    public class ProductKey
    {
        /// <summary>
        /// The CRC sits in bits 0-15, feature fields run to bit 59, and the byte-stored IDs start
        /// at bit 60.
        /// </summary>
        protected enum FieldOffsets
        {
            SDKFS_CRC = 0,
            SDKFS_IPFaxPorts = 16,
            SDKFS_NonIPFaxPorts = 28,
            SDKFS_TrialEnds = 38,
            SDKFS_NoSend = 51,
            SDKFS_NoReceive = 52,
            SDKFS_NoTestKey = 53,
            SDKFS_Unused = 54,
            CustomerId = 60,
            ServerId = CustomerId + (6*8)
        };

        /// <summary>
        /// IPFaxPorts' 12 bits allow 0-4095, NonIPFaxPorts' 10 bits 0-1023.
        /// </summary>
        protected enum FieldSizes
        {
            SDKFS_CRC =  16,
            SDKFS_IPFaxPorts = 12, 
            SDKFS_NonIPFaxPorts = 10,
            SDKFS_TrialEnds = 13,
            SDKFS_NoSend = 1,
            SDKFS_NoReceive = 1,
            SDKFS_NoTestKey = 1,
            SDKFS_Unused = 6,
            CustomerId = 48,
            ServerId = 48
        };

        protected int GetField(int ThisFieldOffset, int ThisFieldSize)
        {
            return (int)FB_BIT_FIELD.get_bit_field(ProductID, ThisFieldOffset, ThisFieldSize);
        }

        protected void SetField(int ThisFieldOffset, int ThisFieldSize, int ThisValue)
        {
            FB_BIT_FIELD.set_bit_field(ProductID, ThisFieldOffset, ThisFieldSize, (UInt64)ThisValue);
        }

        /// <summary>
        /// The key is increased by b_index * 2, wrapping at 256, before each XOR; the same sequence
        /// every time means two calls restore the bytes. CRC bytes 0-1 are untouched.
        /// </summary>
        private void toggle_scramble_ProductID()
        {
            byte b_i = (byte)0xe3;
            for (int b_index = 2; b_index < 7; b_index++)
            {
                ProductID[b_index] ^= b_i = (byte)(b_i + (byte)(b_index * 2));
            }
        }

        protected byte[] ProductID = new byte[20];

        public ProductKey()
        {
        }

        /// <summary>
        /// The first 13 characters are 12 field characters with a dash after the sixth; any
        /// failure, including a null or short ID or a CRC mismatch, becomes 'Invalid Product ID'.
        /// </summary>
        public ProductKey(string ID)
        {
            try
            {
                ID = ID.ToUpper();
                ID = ID.Substring(0, 13).Replace("O", "0") + ID.Substring(13);

                int bit_offset = 0;
                for (int i = 0; i < ID.Length; i++)
                {
                    char Char = ID[i];
                    if (Char != '-')
                    {
                        if (bit_offset < (int)FieldOffsets.CustomerId)
                        {
                            // An unknown character gives -1 and is skipped like index 0; either
                            // way the five bits keep their value and bit_offset still advances.
                            int j = Array.IndexOf<char>(sdk_lookup_0_through_31, Char);
                            if (j > 0)
                            {
                                FB_BIT_FIELD.set_bit_field(ProductID, bit_offset, 5, (UInt64)j);
                            }
                            bit_offset += 5;
                        }
                        else
                        {
                            // The first byte-stored character goes to bit 68, so ProductID[8], and
                            // each later one to the next byte.
                            if (bit_offset == (int)FieldOffsets.CustomerId)
                            {
                                bit_offset = (int)FieldOffsets.CustomerId + 8;
                            }
                            ProductID[bit_offset / 8] = (byte)Char;
                            bit_offset += 8;
                        }
                    }
                }

                toggle_scramble_ProductID();

                // BitConverter reads the CRC in machine byte order, the same order ToString writes
                // it with GetBytes.
                if (BitConverter.ToUInt16(ProductID, 0) != calc_ProductID_crc())
                    throw new Exception();
            }
            catch
            {
                throw new Exception("Invalid Product ID");
            }
        }

        /// <summary>
        /// Adds the CRC of bytes 2-7 to that of bytes 8-13, a '-', then bytes 14-19, and keeps the
        /// low 16 bits, since + binds before &amp;. Bytes 0-1 are excluded, so the stored CRC does
        /// not affect the result.
        /// </summary>
        private uint calc_ProductID_crc()
        {
            byte[] b_do_crc = new byte[6];
            byte[] s_do_crc = new byte[13];
            Array.Copy(ProductID, 2, b_do_crc, 0, 6);
            Array.Copy(ProductID, 8, s_do_crc, 0, 6);
            s_do_crc[6] = (byte)'-';
            Array.Copy(ProductID, 14, s_do_crc, 7, 6);
            return Utils.calc_crc(b_do_crc) + Utils.calc_crc(s_do_crc) & (uint)0xFFFF;
        }

        public override String ToString()
        {
            StringBuilder product = new StringBuilder(32);

            // Only the low two bytes of the CRC are copied into bytes 0-1.
            Array.Copy(BitConverter.GetBytes(calc_ProductID_crc()), ProductID, 2);
            toggle_scramble_ProductID();

            int j = 0;
            for (int i = 0; i < (int)FieldOffsets.CustomerId; i += 5)
            {
                if (j++ == 6)
                {
                    product.Append('-');
                    j = 1;
                }
                // Five-bit values reach at most 31, so the table's trailing (char)0 entry is never
                // emitted.
                product.Append(sdk_lookup_0_through_31[(int)FB_BIT_FIELD.get_bit_field(ProductID, i, 5)]);
            }

            product.Append('-');
            product.Append(ProductID_to_str((int)FieldOffsets.CustomerId / 8, (int)FieldSizes.CustomerId / 8));
            product.Append('-');
            product.Append(ProductID_to_str((int)FieldOffsets.ServerId / 8,  (int)FieldSizes.ServerId / 8));

            toggle_scramble_ProductID();
            return product.ToString(); 
        }

        private string ProductID_to_str(int offset, int length)
        {
            StringBuilder ID_str = new StringBuilder(length);
            while (length-- > 0)
            {
                ID_str.Append((char)ProductID[offset++]);
            }
            return ID_str.ToString();
        }

        /// <summary>
        /// Create an XML representation of the licensed features
        /// </summary>
        public XmlNode GetProductSettings()
        {
            XmlNode pNode = XmlDoc.AddElement(new XmlDocument(), "ProductCode");

            XmlDoc.AddElement(pNode, "CustomerID", ProductID_to_str((int)FieldOffsets.CustomerId / 8, (int)FieldSizes.CustomerId / 8));
            XmlDoc.AddElement(pNode, "ServerID", ProductID_to_str((int)FieldOffsets.ServerId / 8, (int)FieldSizes.ServerId / 8));

            GetSDKSettings(pNode);
            return pNode;
        }

        /// <summary>
        /// The reassignment changes only the local parameter; the fields go under a new SDK child.
        /// </summary>
        private void GetSDKSettings(XmlNode pNode)
        {
            pNode = XmlDoc.AddElement(pNode, "SDK");

            //  Expiration
            DateTime Expiration;
            XmlDoc.AddElement(pNode, "TrialEnds", GetTrialEnds(out Expiration) ? Expiration.ToString("d") : "No Trial");

            XmlDoc.AddElement(pNode, "IPFaxPorts", IPFaxPorts.ToString());
            XmlDoc.AddElement(pNode, "NonIPFaxPorts", NonIPFaxPorts.ToString());
            XmlDoc.AddElement(pNode, "NoSend", (GetField((int)FieldOffsets.SDKFS_NoSend, (int)FieldSizes.SDKFS_NoSend) == 1) ? "True" : "False");
            XmlDoc.AddElement(pNode, "NoRecv", (GetField((int)FieldOffsets.SDKFS_NoReceive, (int)FieldSizes.SDKFS_NoReceive) == 1) ? "True" : "False");
            XmlDoc.AddElement(pNode, "NoTestKey", (GetField((int)FieldOffsets.SDKFS_NoTestKey, (int)FieldSizes.SDKFS_NoTestKey) == 1) ? "True" : "False");
        }

        /// <summary>
        /// Thirteen bits give a 4-bit year added to 2016, a 4-bit month and a 5-bit day, at local
        /// midnight. A month or day out of range, such as all zeros, makes DateTime throw; that
        /// returns false, shown as 'No Trial'.
        /// </summary>
        public bool GetTrialEnds(out DateTime trial_ends_local_time)
        {
            try
            {
                //  Get local time and apply the culture's calendar year offset
                DateTime local_time = DateTime.Now;
                int YearOffset = Thread.CurrentThread.CurrentCulture.Calendar.GetYear(local_time) - CultureInfo.InvariantCulture.Calendar.GetYear(local_time);
                trial_ends_local_time = new DateTime(GetField((int)FieldOffsets.SDKFS_TrialEnds, 4) + YearOffset + 2016,
                                                     GetField((int)FieldOffsets.SDKFS_TrialEnds + 4, 4),
                                                     GetField((int)FieldOffsets.SDKFS_TrialEnds + (4+4), 5),
                                                     0, 0, 0, DateTimeKind.Local);
                return true;
            }
            catch { }
            trial_ends_local_time = default(DateTime);
            return false;
        }

        public bool IsTrialExpired
        {
            get
            {
                DateTime trial_ends;
                // False when no valid end date is stored, otherwise true from the end date's local
                // midnight onward.
                return GetTrialEnds(out trial_ends) && DateTime.Now >= trial_ends;
            }
        }


        public int IPFaxPorts
        {
            get { return GetField((int)FieldOffsets.SDKFS_IPFaxPorts, (int)FieldSizes.SDKFS_IPFaxPorts); }
        }

        public int NonIPFaxPorts
        {
            get { return GetField((int)FieldOffsets.SDKFS_NonIPFaxPorts, (int)FieldSizes.SDKFS_NonIPFaxPorts); }
        }

        //
        // Maps 5-bit values 0-31 to the characters used in product keys.
        // Location 0 ('Z') is treated as an unset value when parsing.
        //
        private static readonly char[] sdk_lookup_0_through_31 = {
            'Z', 'D', 'C', 'B', 'E', '3', '2', '1', '0', '4', 'H',
            'G', 'F', 'J', '8', '6', '9', '5', '7', 'K', 'L', 'N', 'M',
            'S', 'R', 'P', 'W', 'T', 'U', 'X', 'A', 'Y', (char)0 };
    }
}
