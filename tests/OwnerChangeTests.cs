/*
 * Checks that Email_Owner_Change mails the new owner of an activity when the operation is
 * SingleUserAssign, and sends nothing for any other operation name.
 */
namespace Tests
{
    using System;
    using Crm;
    using Microsoft.Crm.Sdk.Samples;
    using Microsoft.Xrm.Sdk;
    using Xunit;
    using static Organization;

    public class OwnerChangeTests
    {
        private static readonly Guid Operation = new Guid("99999999-9999-9999-9999-999999999999");
        private static readonly Guid NewOwner = new Guid("22222222-2222-2222-2222-222222222222");
        private static readonly Guid Activity = new Guid("33333333-3333-3333-3333-333333333333");

        private static OrganizationService Assigned(string operationName)
        {
            // A one-entry JSON array naming the previous owner (the caller), the new owner and the
            // task, with an empty Description.
            string details = "[{\"FromUserId\":\"" + Caller + "\",\"FromUserName\":\"Dana Scheduler\",\"ActivityId\":\"" + Activity
                + "\",\"ActivityName\":\"Task\",\"Subject\":\"Quarterly review\",\"Description\":\"\",\"ToUserName\":\"Alex Owner\",\"ToUserId\":\"" + NewOwner + "\"}]";
            OrganizationService service = With(
                Row("aoc_otheroperation", Operation, "aoc_name", operationName, "aoc_activitydatajson", details,
                    "aoc_organizationurl", "https://contoso.crm.test", "aoc_schemaname", "task"),
                Row("systemuser", Caller, "fullname", "Dana Scheduler"));
            // The target is a full Entity carrying the operation id as a string attribute, not an
            // EntityReference.
            Run(new Email_Owner_Change(), service, Row("aoc_otheroperation", Operation, "aoc_otheroperationid", Operation.ToString()));
            return service;
        }

        [Fact]
        public void SingleUserAssignMailsTheNewOwner()
        {
            Entity email = Single(Assigned("SingleUserAssign"), "email");

            Assert.Equal("Calendar 365:Owner Change Notification", email["subject"]);
            Assert.Equal(NewOwner, ((EntityReference)((Entity[])email["to"])[0]["partyid"]).Id);
            Assert.Equal(Caller, ((EntityReference)((Entity[])email["from"])[0]["partyid"]).Id);
            // The link joins aoc_organizationurl, aoc_schemaname and the activity id, with its
            // ampersands escaped as &amp;.
            Assert.Contains("https://contoso.crm.test/main.aspx?etn=task&amp;id=" + Activity + "&amp;pagetype=entityrecord", (string)email["description"]);
            Assert.Equal(3, ((OptionSetValue)email["statuscode"]).Value);
        }

        [Fact]
        public void AnotherOperationSendsNothing()
        {
            // MultiUserAssign runs with the same data, so only the operation name decides that no
            // email is created.
            Assert.Empty(Assigned("MultiUserAssign").Records("email"));
        }
    }
}
