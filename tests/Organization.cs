/*
 * Helpers shared by the tests: they build rows, fill an in-memory OrganizationService with them,
 * run a step as the fixed Caller user, and fetch the only row of an entity.
 */
namespace Tests
{
    using System;
    using System.Linq;
    using Crm;
    using Microsoft.Xrm.Sdk;

    internal static class Organization
    {
        public static readonly Guid Caller = new Guid("11111111-1111-1111-1111-111111111111");

        /// <summary>
        /// Arguments alternate between attribute name and value. An odd count throws
        /// IndexOutOfRangeException when the missing value is read.
        /// </summary>
        public static Entity Row(string logicalName, Guid id, params object[] namesAndValues)
        {
            Entity row = new Entity(logicalName, id);
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                row[(string)namesAndValues[i]] = namesAndValues[i + 1];
            }
            return row;
        }

        public static OrganizationService With(params Entity[] rows)
        {
            OrganizationService service = new OrganizationService();
            foreach (Entity row in rows)
            {
                service.Create(row);
            }
            return service;
        }

        public static ParameterCollection Run(object step, OrganizationService service, object target)
        {
            return Host.Run(step, service, Caller, target);
        }

        public static Entity Single(OrganizationService service, string logicalName)
        {
            // LINQ Single throws unless exactly one row of that entity exists, so each use also
            // asserts the count.
            return service.Records(logicalName).Single();
        }
    }
}
