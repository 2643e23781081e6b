/*
 * Checks SendNotification, which turns an activity into a reminder email. The send time is the
 * configured minutes before the start, and the recipients depend on the activity kind and on
 * participation masks. Nothing is created when the reminder is off, no party matches, the task has
 * no start or no user owner, or the target is not an activity. Further tests check that dates keep
 * their instant on servers outside UTC and that the string cipher round-trips non-ASCII text.
 */
namespace Tests
{
    using System;
    using System.Linq;
    using Crm;
    using Microsoft.Xrm.Sdk;
    using SendEmailNotificationForAllActivity;
    using Xunit;
    using static Organization;

    public class SendNotificationTests
    {
        private static readonly Guid Owner = new Guid("22222222-2222-2222-2222-222222222222");
        private static readonly Guid ActivityId = new Guid("33333333-3333-3333-3333-333333333333");

        /// <summary>
        /// kind names the activity entity, while reminder and minutes name that kind's
        /// configuration columns, set to turnedOn and 30. The activity runs 09:00 to 10:00 UTC,
        /// given as ISO strings, and the caller's time zone code 110 resolves to W. Europe Standard
        /// Time.
        /// </summary>
        private static OrganizationService Calendar(string kind, string reminder, string minutes, bool turnedOn, params Entity[] more)
        {
            Entity[] rows =
            {
                Row(kind, ActivityId, "subject", "Quarterly review", "scheduledstart", "2026-12-14T09:00:00Z",
                    "scheduledend", "2026-12-14T10:00:00Z", "ownerid", new EntityReference("systemuser", Owner)),
                Row("aoc_calendarconfiguration", Guid.NewGuid(), reminder, turnedOn, minutes, 30),
                Row("systemuser", Caller, "fullname", "Dana Scheduler"),
                Row("systemuser", Owner, "fullname", "Alex Owner"),
                Row("usersettings", Caller, "systemuserid", Caller.ToString(), "timezonecode", 110),
                Row("timezonedefinition", Guid.NewGuid(), "timezonecode", 110, "standardname", "W. Europe Standard Time"),
            };
            return With(rows.Concat(more).ToArray());
        }

        private static void Notify(OrganizationService service, string kind)
        {
            // The target carries the activity id both as its Id and as an activityid attribute.
            Run(new SendNotification(), service, Row(kind, ActivityId, "activityid", ActivityId));
        }

        private static Guid[] Recipients(Entity email)
        {
            // Reads the partyid of each to party in order, so the array comparisons also check
            // recipient order.
            return ((Entity[])email["to"]).Select(party => ((EntityReference)party["partyid"]).Id).ToArray();
        }

        [Fact]
        public void TaskReminderIsSentToTheOwnerBeforeTheStart()
        {
            OrganizationService service = Calendar("task", "aoc_isemail_reminder_task", "aoc_email_notification_minutes_task", true);

            Notify(service, "task");

            Entity email = Single(service, "email");
            Assert.Equal("Reminder for Task : Quarterly review", email["subject"]);
            Assert.Equal(new[] { Owner }, Recipients(email));
            Assert.Equal(Caller, ((EntityReference)((Entity[])email["from"])[0]["partyid"]).Id);
            // The 09:00 start minus the configured 30 minutes gives 08:30 UTC.
            Assert.Equal(new DateTime(2026, 12, 14, 8, 30, 0, DateTimeKind.Utc), ((DateTime)email["scheduledstart"]).ToUniversalTime());
            Assert.Equal(email["scheduledstart"], email["delayedemailsendtime"]);
            // The description must contain the end as 10:00 in the current culture's format, the
            // same clock time as the stored UTC value.
            Assert.Contains(new DateTime(2026, 12, 14, 10, 0, 0).ToString(), (string)email["description"]);
            Assert.Equal(3, ((OptionSetValue)email["statuscode"]).Value);
        }

        [Theory]
        [InlineData("Asia/Tokyo", 12, 14, 9, 0)]
        [InlineData("America/New_York", 3, 8, 7, 10)]
        public void DatesAsTheServiceGivesThemKeepTheirTimeOnAServerOutsideUtc(string serverZone, int month, int day, int hour, int minute)
        {
            // Tokyo is nine hours ahead of UTC. 2026-03-08 07:10 UTC falls ten minutes after New
            // York's switch to daylight time, while the reminder at 06:40 UTC falls before it.
            DateTime start = new DateTime(2026, month, day, hour, minute, 0, DateTimeKind.Utc);
            OrganizationService service = Calendar("task", "aoc_isemail_reminder_task", "aoc_email_notification_minutes_task", true);
            // Here the dates are DateTime values of kind Utc, not the strings that Calendar
            // stores.
            service.Update(Row("task", ActivityId, "scheduledstart", start, "scheduledend", start.AddHours(1)));
            string zone = Environment.GetEnvironmentVariable("TZ");
            // On Unix, setting TZ and clearing TimeZoneInfo's cache makes .NET re-read the local
            // zone. Both are restored in finally so later tests run in the usual zone.
            Environment.SetEnvironmentVariable("TZ", serverZone);
            TimeZoneInfo.ClearCachedData();
            try
            {
                Notify(service, "task");
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            Entity email = Single(service, "email");
            // The reminder stays 30 minutes before the start as an instant, and the end's text is
            // the UTC clock time whatever the server zone.
            Assert.Equal(start.AddMinutes(-30), ((DateTime)email["scheduledstart"]).ToUniversalTime());
            Assert.Contains(start.AddHours(1).ToString(), (string)email["description"]);
        }

        [Fact]
        public void TextOutsideAsciiSurvivesTheCipher()
        {
            SendNotification notification = new SendNotification();

            // Round-trips text containing ë and ü through EncryptString and DecryptString, so
            // characters outside ASCII must survive both directions.
            Assert.Equal("Zoë Müller", notification.DecryptString(notification.EncryptString("Zoë Müller")));
        }

        [Theory]
        [InlineData("serviceappointment", "aoc_isemail_reminder_serviceactivity", "aoc_email_notification_minutes_serviceact", "owner")]
        [InlineData("fax", "aoc_isemail_reminder_fax", "aoc_email_notification_minutes_fax", "1,2")]
        [InlineData("phonecall", "aoc_isemail_reminder_phonecall", "aoc_email_notification_minutes_phonecall", "1,2")]
        [InlineData("letter", "aoc_isemail_reminder_letter", "aoc_email_notification_minutes_letter", "1,2")]
        [InlineData("email", "aoc_isemail_reminder_email", "aoc_email_notification_minutes_email", "1,2,3")]
        [InlineData("appointment", "aoc_isemail_reminder_appointment", "aoc_email_notification_minutes_appointment", "5,6")]
        public void EachKindRemindsItsOwnRecipients(string kind, string reminder, string minutes, string expected)
        {
            // Nine parties with masks 1 to 9, each a contact whose id encodes its mask through
            // Party, so the expected masks map straight to expected ids.
            Entity[] parties = Enumerable.Range(1, 9).Select(mask => Row("activityparty", Guid.NewGuid(),
                "activityid", new EntityReference(kind, ActivityId), "participationtypemask", new OptionSetValue(mask),
                "partyid", new EntityReference("contact", Party(mask)))).ToArray();
            OrganizationService service = Calendar(kind, reminder, minutes, true, parties);

            Notify(service, kind);

            // owner means the activity's owner alone, as a systemuser. Otherwise the masks are
            // listed in the order the recipients must appear.
            Guid[] wanted = expected == "owner" ? new[] { Owner } : expected.Split(',').Select(mask => Party(int.Parse(mask))).ToArray();
            // For kind email the activity itself is an email row, so the reminder is the email
            // whose id differs from ActivityId.
            Entity email = service.Records("email").Single(row => row.Id != ActivityId);
            Assert.Equal(wanted, Recipients(email));
            Assert.All((Entity[])email["to"], party => Assert.Equal(expected == "owner" ? "systemuser" : "contact", ((EntityReference)party["partyid"]).LogicalName));
            Assert.Equal(3, ((OptionSetValue)email["statuscode"]).Value);
        }

        [Fact]
        public void ATaskWithoutAStartOrOwnedByATeamIsSavedWithoutAReminder()
        {
            OrganizationService undated = Calendar("task", "aoc_isemail_reminder_task", "aoc_email_notification_minutes_task", true);
            undated.Delete("task", ActivityId);
            // The recreated task keeps its owner but has no scheduledstart. The second
            // organization keeps the start but gives the task a team owner.
            undated.Create(Row("task", ActivityId, "ownerid", new EntityReference("systemuser", Owner)));
            OrganizationService teamOwned = Calendar("task", "aoc_isemail_reminder_task", "aoc_email_notification_minutes_task", true);
            teamOwned.Update(Row("task", ActivityId, "ownerid", new EntityReference("team", Guid.NewGuid())));

            Notify(undated, "task");
            Notify(teamOwned, "task");

            Assert.Empty(undated.Records("email"));
            Assert.Empty(teamOwned.Records("email"));
        }

        [Fact]
        public void AFaxOwnedByATeamNamesTheTeamAsItsResource()
        {
            Entity recipient = Row("activityparty", Guid.NewGuid(), "activityid", new EntityReference("fax", ActivityId),
                "participationtypemask", new OptionSetValue(2), "partyid", new EntityReference("systemuser", Party(2)));
            OrganizationService service = Calendar("fax", "aoc_isemail_reminder_fax", "aoc_email_notification_minutes_fax", true, recipient);
            // The team is known only by the Name on its reference, and that name must appear in
            // the email body.
            service.Update(Row("fax", ActivityId, "ownerid", new EntityReference("team", Guid.NewGuid()) { Name = "Field Support" }));

            Notify(service, "fax");

            Assert.Contains("Field Support", (string)Single(service, "email")["description"]);
        }

        [Fact]
        public void ReminderTurnedOffSendsNothing()
        {
            OrganizationService service = Calendar("task", "aoc_isemail_reminder_task", "aoc_email_notification_minutes_task", false);

            Notify(service, "task");

            Assert.Empty(service.Records("email"));
        }

        [Fact]
        public void NoMatchingPartiesSendsNothing()
        {
            // A fax reminds masks 1 and 2 only, so a single party with mask 5 leaves nobody to
            // mail.
            Entity required = Row("activityparty", Guid.NewGuid(), "activityid", new EntityReference("fax", ActivityId),
                "participationtypemask", new OptionSetValue(5), "partyid", new EntityReference("systemuser", Party(5)));
            OrganizationService service = Calendar("fax", "aoc_isemail_reminder_fax", "aoc_email_notification_minutes_fax", true, required);

            Notify(service, "fax");

            Assert.Empty(service.Records("email"));
        }

        [Fact]
        public void AnEntityThatIsNoActivityIsLeftAlone()
        {
            OrganizationService service = With();

            // An account target on an empty organization must create nothing.
            Run(new SendNotification(), service, Row("account", ActivityId, "activityid", ActivityId));

            Assert.Empty(service.AllRecords());
        }

        /// <summary>
        /// Puts the mask in the Guid's first field and zeros everywhere else, so Party(2) is
        /// 00000002-0000-0000-0000-000000000000.
        /// </summary>
        private static Guid Party(int mask)
        {
            return new Guid(mask, 0, 0, new byte[8]);
        }
    }
}
