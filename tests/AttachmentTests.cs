/*
 * Runs updateEmailAppointmentDeleteAttachment on one attachment of an email and checks that
 * aoc_has_attachment ends up true only while another attachment still references that email.
 */
namespace Tests
{
    using System;
    using Crm;
    using Microsoft.Xrm.Sdk;
    using RemoveAttachment;
    using Xunit;
    using static Organization;

    public class AttachmentTests
    {
        [Theory]
        [InlineData(2, true)]
        [InlineData(1, false)]
        public void HasAttachmentFollowsTheAttachmentsThatRemain(int attachments, bool expected)
        {
            Guid activity = Guid.NewGuid();
            // The flag starts at the opposite of the expected value, so the test fails unless the
            // step writes it.
            OrganizationService service = With(Row("email", activity, "aoc_has_attachment", !expected));
            Guid deleted = Guid.Empty;
            for (int i = 0; i < attachments; i++)
            {
                deleted = service.Create(Row("activitymimeattachment", Guid.NewGuid(),
                    "objectid", new EntityReference("email", activity), "objecttypecode", "email"));
            }

            // The target is the last attachment created. With 2 rows another one still points at
            // the email, so true is expected; with 1 none does, so false is expected.
            Run(new updateEmailAppointmentDeleteAttachment(), service, new EntityReference("activitymimeattachment", deleted));

            Assert.Equal(expected, service.Retrieve("email", activity, new Microsoft.Xrm.Sdk.Query.ColumnSet("aoc_has_attachment"))["aoc_has_attachment"]);
        }
    }
}
