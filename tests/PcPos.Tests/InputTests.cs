/*
 * Checks the PcPosBusiness setters and Set methods with no terminal: what each accepts, which
 * exception each bad value raises, and the text left in the public fields. Each field value starts
 * with a three-character, right-aligned count of the characters after it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using PcPosDll;
using Xunit;

// The card-info state is static and every instance appends to one log file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcPosDll.Tests
{
    public class InputTests
    {
        [Fact]
        public void Connection_settings()
        {
            var pos = new PcPosBusiness();
            // An empty string and an octet above 255 are both refused.
            Assert.Throws<PcPosBadInputException>(() => pos.Ip = "");
            Assert.Throws<PcPosBadInputException>(() => pos.Ip = "300.1.1.1");
            pos.Ip = "127.0.0.1";
            Assert.Equal("127.0.0.1", pos.Ip);

            pos.ComPortName = "/dev/ttyS0";
            pos.ComPortName = "/dev/ttyS1";
            Assert.Equal("/dev/ttyS1", pos.ComPortName);
            Assert.Equal(SerialPort.GetPortNames(), pos.GetSerialPort());
        }

        [Fact]
        public void Amount_rules()
        {
            var pos = new PcPosBusiness();
            // Empty, 13 digits and zero throw PcPosBadInputException and a non-digit throws
            // InvalidCastException; a 12-digit value with leading zeros is kept as given.
            Assert.Throws<PcPosBadInputException>(() => pos.Amount = "");
            Assert.Throws<PcPosBadInputException>(() => pos.Amount = "1234567890123");
            Assert.Throws<InvalidCastException>(() => pos.Amount = "12a");
            Assert.Throws<PcPosBadInputException>(() => pos.Amount = "0");
            pos.Amount = "000000005000";
            Assert.Equal("000000005000", pos.Amount);
        }

        [Fact]
        public void Sale_id_bill_info_and_card_info_land_with_their_length_prefix()
        {
            var pos = new PcPosBusiness();
            Assert.True(pos.SetSaleId("123456"));
            Assert.Equal("  6123456", pos.Field2);
            Assert.True(pos.SetBillInfo("1234", "56"));
            // The two bill values are joined by a comma, so 1234 and 56 give seven characters.
            Assert.Equal("  71234,56", pos.Field3);
            Assert.True(pos.SetCardInfo("9876"));
            Assert.Equal("  49876", pos.Field4);

            Assert.Throws<ArgumentNullException>(() => pos.SetSaleId(""));
            Assert.Throws<PcPosBadInputException>(() => pos.SetSaleId(new string('1', 41)));
            Assert.Throws<InvalidCastException>(() => pos.SetSaleId("12a"));
            Assert.Throws<ArgumentNullException>(() => pos.SetBillInfo("1234", ""));
            Assert.Throws<InvalidCastException>(() => pos.SetBillInfo("12a", "56"));
            Assert.Throws<InvalidCastException>(() => pos.SetBillInfo("1234", "5b"));
            Assert.Throws<ArgumentNullException>(() => pos.SetCardInfo(null));
        }

        [Fact]
        public void Multi_merchant_data_in_each_mode()
        {
            var pos = new PcPosBusiness();
            var two = new List<MultiMerchantPosDevider> { new MultiMerchantPosDevider { Index = 3, Value = "5000" }, new MultiMerchantPosDevider { Index = 7, Value = "2500" } };
            var one = new List<MultiMerchantPosDevider> { new MultiMerchantPosDevider { Index = 12, Value = "40" } };

            Assert.True(pos.SetMultiMerchantsData(two, MultiMerchantMode.AmountOld));
            // AmountOld: length 31, mode 0, count 02, then per share a two-digit index and a
            // 12-digit amount.
            Assert.Equal(" 31" + "0" + "02" + "03000000005000" + "07000000002500", pos.Field1);
            Assert.True(pos.SetMultiMerchantsData(one, MultiMerchantMode.PercentOld));
            Assert.Equal("  7" + "1" + "01" + "1240", pos.Field1);
            Assert.True(pos.SetMultiMerchantsData(one, MultiMerchantMode.PercentNew));
            // PercentNew: mode 2, then 100, index 12 and the value in three digits; AmountNew
            // below puts the amount in 12 digits.
            Assert.Equal(" 11" + "2" + "01" + "10012040", pos.Field1);
            Assert.True(pos.SetMultiMerchantsData(one, MultiMerchantMode.AmountNew));
            Assert.Equal(" 20" + "3" + "01" + "10012000000000040", pos.Field1);
            // Index 0 is refused with false, and Field1 keeps the value from the last accepted
            // call.
            Assert.False(pos.SetMultiMerchantsData(new List<MultiMerchantPosDevider> { new MultiMerchantPosDevider { Index = 0, Value = "40" } }, MultiMerchantMode.AmountNew));
            Assert.Equal(" 20" + "3" + "01" + "10012000000000040", pos.Field1);
            Assert.Throws<ArgumentOutOfRangeException>(() => pos.SetMultiMerchantsData(one, (MultiMerchantMode)9));
        }
    }
}
