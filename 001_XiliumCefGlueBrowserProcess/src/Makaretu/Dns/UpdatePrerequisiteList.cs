/*
 * Builds the prerequisite section of a DNS update message as a chainable list of resource records.
 * Every entry gets a zero TTL, and its class carries the meaning: class ANY asks that a name or
 * record set exist, and class None asks that it not exist. The name-only and generic overloads
 * pass through to the name-and-type methods, and each call appends one record and returns this
 * list.
 */
using System;
using System.Collections.Generic;

namespace Makaretu.Dns
{
    /// <summary>
    ///   A list of prerequisite <see cref="ResourceRecord">resources</see> for an Update.
    /// </summary>
    /// <remarks>
    ///   Uses the <b>add to a container</b> to build a list of resource records that must exist.
    /// </remarks>
    public class UpdatePrerequisiteList : List<ResourceRecord>
    {
        /// <summary>
        ///   Adds a resource record that must exist.
        /// </summary>
        public UpdatePrerequisiteList MustExist(string name, DnsType type)
        {
            // With a specific type this requires the record set to exist, whatever its data. With
            // type ANY, as the next overload passes, it only requires the name to be in use.
            ResourceRecord rr = new ResourceRecord
            {
                Name = name,
                Type = type,
                Class = Class.ANY,
                TTL = TimeSpan.Zero
            };
            Add(rr);
            return this;
        }

        /// <summary>
        ///   Adds a name that must exist.
        /// </summary>
        public UpdatePrerequisiteList MustExist(string name)
        {
            return MustExist(name, DnsType.ANY);
        }

        /// <summary>
        ///   Adds a name that must exist.
        /// </summary>
        public UpdatePrerequisiteList MustExist<T>(string name)
            where T : ResourceRecord, new()
        {
            // new T() is built only to read the Type its constructor assigns, which is why the
            // parameterless-constructor constraint is needed.
            return MustExist(name, new T().Type);
        }

        /// <summary>
        ///   Adds a resource record that must exist.
        /// </summary>
        public UpdatePrerequisiteList MustExist(ResourceRecord resource)
        {
            // The caller's own instance is changed and added. It keeps its class and data, so the
            // prerequisite also matches on the record's data.
            resource.TTL = TimeSpan.Zero;
            Add(resource);
            return this;
        }

        /// <summary>
        ///   Adds a resource record that must not exist.
        /// </summary>
        public UpdatePrerequisiteList MustNotExist(string name, DnsType type)
        {
            ResourceRecord rr = new ResourceRecord
            {
                Name = name,
                Type = type,
                Class = Class.None,
                TTL = TimeSpan.Zero
            };
            Add(rr);
            return this;
        }

        /// <summary>
        ///   Adds a name that must not exist.
        /// </summary>
        public UpdatePrerequisiteList MustNotExist(string name)
        {
            return MustNotExist(name, DnsType.ANY);
        }

        /// <summary>
        ///   Adds a name that must not exist.
        /// </summary>
        public UpdatePrerequisiteList MustNotExist<T>(string name)
            where T : ResourceRecord, new()
        {
            return MustNotExist(name, new T().Type);
        }
    }
}
