/*
 * Checks that the user-list, access-check and on-load licence steps fail closed when the licence
 * in new_value is unreadable or absent. They report an error or a denial, leave the stored user
 * data untouched and trace the exception, and they set no answer at all when the licence row
 * itself is missing.
 */
namespace Tests
{
    using System;
    using System.IO;
    using Crm;
    using Microsoft.Crm.Sdk.Samples;
    using Microsoft.Xrm.Sdk;
    using Xunit;
    using static Organization;

    public class BehindTheLicenceTests
    {
        private static readonly Guid CallRow = new Guid("77777777-7777-7777-7777-777777777777");
        private static readonly Guid DataRow = new Guid("88888888-8888-8888-8888-888888888888");
        private static readonly EntityReference Call = new EntityReference("new_briritiadatacall", CallRow);

        /// <summary>
        /// The call row names the data row through new_datatableid as a string. withDataRow false
        /// leaves that reference dangling, and a null licence omits the new_value column instead of
        /// storing null.
        /// </summary>
        private static OrganizationService Stored(string licence, bool withDataRow = true)
        {
            OrganizationService service = With(Row("new_briritiadatacall", CallRow, "new_datatableid", DataRow.ToString()));
            if (withDataRow)
            {
                Entity data = Row("new_briritiadata", DataRow, "new_product", "dynamiccrm-all-in-one-calendar", "new_ids", "a,b,c", "new_data", "unchanged");
                if (licence != null)
                {
                    data["new_value"] = licence;
                }
                service.Create(data);
            }
            return service;
        }

        [Theory]
        [InlineData("not-a-licence")]
        [InlineData(null)]
        public void UserListAnswersErrorAndWritesNothingWithoutAReadableLicence(string licence)
        {
            OrganizationService service = Stored(licence);

            ParameterCollection output = Run(new SetAllUsers(), service, Call);

            // Besides the Error answer, new_ids and new_data must keep their seeded values, so a
            // failed licence read writes nothing.
            Assert.Equal("Error", output["Response"]);
            Entity data = Single(service, "new_briritiadata");
            Assert.Equal("a,b,c", data["new_ids"]);
            Assert.Equal("unchanged", data["new_data"]);
        }

        [Fact]
        public void UserListWithoutTheLicenceRowAnswersNothing()
        {
            // With no data row the step sets no Response output at all, unlike the Error answer
            // given for a bad licence.
            Assert.False(Run(new SetAllUsers(), Stored(null, false), Call).Contains("Response"));
        }

        [Theory]
        [InlineData("not-a-licence", true, "Catch Error 2")]
        [InlineData(null, true, "Not")]
        [InlineData(null, false, "Not")]
        public void AccessCheckDeniesWithoutAReadableLicence(string licence, bool withDataRow, string expected)
        {
            // CheckUser takes the data row itself as its target, not the call row. An unreadable
            // licence gives Catch Error 2, while an absent licence or an absent data row gives
            // Not.
            ParameterCollection output = Run(new CheckUser(), Stored(licence, withDataRow), new EntityReference("new_briritiadata", DataRow));

            Assert.Equal(expected, output["Response"]);
        }

        [Fact]
        public void AnUnreadableLicenceIsTracedWithItsCause()
        {
            Assert.Contains("Exception: ", Traced(new SetAllUsers(), Call));
            Assert.Contains("Exception: ", Traced(new CheckUser(), new EntityReference("new_briritiadata", DataRow)));
        }

        /// <summary>
        /// Swaps Console.Error for a StringWriter so that whatever the run writes to standard error
        /// can be read. The previous writer is restored in finally, even if Run throws.
        /// </summary>
        private static string Traced(object step, EntityReference target)
        {
            StringWriter trace = new StringWriter();
            TextWriter error = Console.Error;
            Console.SetError(trace);
            try
            {
                Run(step, Stored("not-a-licence"), target);
            }
            finally
            {
                Console.SetError(error);
            }
            return trace.ToString();
        }

        [Theory]
        [InlineData("not-a-licence")]
        [InlineData(null)]
        public void LicenceOnLoadReportsTheErrorWithoutAReadableLicence(string licence)
        {
            ParameterCollection output = Run(new CheckLicenseOnLoad(), Stored(licence), Call);

            // The answer has nine comma-separated fields: False, five empty ones, a non-empty
            // seventh, an empty eighth and 0.
            Assert.Matches("^False,,,,,,[^,]+,,0$", (string)output["LoadResponse"]);
        }

        [Fact]
        public void LicenceOnLoadWithoutTheLicenceRowAnswersNothing()
        {
            Assert.False(Run(new CheckLicenseOnLoad(), Stored(null, false), Call).Contains("LoadResponse"));
        }
    }
}
