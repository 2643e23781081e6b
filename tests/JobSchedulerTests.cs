/*
 * Checks ManageJobScheduler. Given the product's new_briritiadata row, it records a scheduler row
 * and one recurring asyncoperation, and a rerun replaces that job rather than adding a second one.
 * Without the product row only the scheduler row appears.
 */
namespace Tests
{
    using System;
    using System.Linq;
    using Crm;
    using JobAllInOneCalendar;
    using Microsoft.Xrm.Sdk;
    using Xunit;
    using static Organization;

    public class JobSchedulerTests
    {
        private const string JobName = "dynamiccrm-all-in-one-calendar Job";

        private static OrganizationService Product()
        {
            // A row holding only new_product is enough for the step to find the product.
            return With(Row("new_briritiadata", Guid.NewGuid(), "new_product", "dynamiccrm-all-in-one-calendar"));
        }

        [Fact]
        public void SchedulesTheRecurringBulkDelete()
        {
            OrganizationService service = Product();

            Run(new ManageJobScheduler(), service, null);

            Assert.Equal("Scheduler dynamiccrm-all-in-one-calendar", Single(service, "new_briritiajobscheduler")["new_name"]);
            Entity job = Single(service, "asyncoperation");
            Assert.Equal(JobName, job["name"]);
            // The job repeats every 30 days, written as an iCalendar recurrence rule, and starts
            // with status 10.
            Assert.Equal("FREQ=DAILY;INTERVAL=30;", job["recurrencepattern"]);
            Assert.Equal(10, ((OptionSetValue)job["statuscode"]).Value);
        }

        [Fact]
        public void ASecondRunReplacesTheWaitingJobAndClearsTheSucceededOne()
        {
            OrganizationService service = Product();
            // A job with the same name and status 30 is seeded before the first run, and it must
            // be gone after the second.
            service.Create(Row("asyncoperation", Guid.NewGuid(), "name", JobName, "statuscode", new OptionSetValue(30)));
            Run(new ManageJobScheduler(), service, null);
            // The first run's job is the one with a recurrence pattern, which the seeded row
            // lacks.
            Guid first = service.Records("asyncoperation").Single(job => job.Contains("recurrencepattern")).Id;

            Run(new ManageJobScheduler(), service, null);

            Entity job = Single(service, "asyncoperation");
            Assert.NotEqual(first, job.Id);
            Assert.Equal(10, ((OptionSetValue)job["statuscode"]).Value);
            Assert.Single(service.Records("new_briritiajobscheduler"));
        }

        [Fact]
        public void WithoutTheProductRowNoJobIsScheduled()
        {
            OrganizationService service = With();

            Run(new ManageJobScheduler(), service, null);

            // The scheduler row is written even without the product row.
            Assert.Single(service.Records("new_briritiajobscheduler"));
            Assert.Empty(service.Records("asyncoperation"));
        }
    }
}
