/*
 * Checks three helpers without the running site: the barcode image format, how service error texts
 * are joined, and the tax added to shown prices.
 */
using System.Linq;
using IxteLin.Models;
using IxteLin.Models.Home;
using Xunit;

namespace IxteLin.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void BarcodeGenerateGivesPng()
        {
            var png = global::Utils.Barcode.BarcodeGenerate("IXT-12345", 300, 120);
            Assert.NotNull(png);
            // These are the first four bytes of the PNG signature, so only the image format is
            // checked.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4).ToArray());
        }

        [Fact]
        public void ErrorDescriptionJoinsDescriptionsSkippingLeadingEmpty()
        {
            var result = new TGN_ServiceResult { Errors = new[] { new TGn_Error(), new TGn_Error { Description = "A" }, new TGn_Error { Description = "B" } } };
            Assert.Equal("A\nB", result.ErrorDescription());
        }

        [Fact]
        public void TaxTypeTwoAddsRoundedTaxToDisplayPrices()
        {
            // With TaxType 2 the expected totals fit 10% tax (the two rates summed, in either
            // order) with halves rounded to even: 125 → 12.5 → 12 → 137, and 135 → 13.5 → 14 →
            // 149. TaxType 1 leaves the price as it is.
            var part = new KalaPartModel { KalaPrice = 125, KalaNewPrice = 135, TaxType = 2 };
            Assert.Equal(137, part.DisplayKalaPrice(4, 6));
            Assert.Equal(149, part.DisplayKalaNewPrice(6, 4));
            part.TaxType = 1;
            Assert.Equal(125, part.DisplayKalaPrice(4, 6));
        }
    }
}
