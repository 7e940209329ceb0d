using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using FrontHost;
using Resto.Front.Api.DralaVan.Constants;
using Resto.Front.Api.DralaVan.Helpers;
using Xunit;

namespace DralaVan.Tests
{
    public class RuleTests : TillTest
    {
        [Fact]
        public void ResponseMessagesTellSuccessFromErrorAndNameUnknownIds()
        {
            Assert.True(APIResponseMessages.isSuccessMessage("M_200"));
            Assert.False(APIResponseMessages.isErrorMessage("M_200"));
            Assert.Equal("Payment successful", APIResponseMessages.getMessage("M_200").message);

            Assert.True(APIResponseMessages.isErrorMessage("BPEXC_150"));
            Assert.False(APIResponseMessages.isSuccessMessage("BPEXC_150"));
            Assert.Equal("Invalid barcode", APIResponseMessages.getMessage("BPEXC_150").message);

            Assert.False(APIResponseMessages.isSuccessMessage("M_999") || APIResponseMessages.isErrorMessage("M_999"));
            Assert.Equal("Something went wrong", APIResponseMessages.getMessage("M_999").message);
        }
    }
}
