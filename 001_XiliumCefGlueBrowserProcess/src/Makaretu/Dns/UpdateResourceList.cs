/*
 * Builds the update section of a DNS update message as a chainable list of resource records.
 * AddResource appends a record to be added exactly as given. The DeleteResource overloads encode
 * deletions in the class and TTL fields: class None with a full record removes just that record,
 * class ANY with type ANY removes every record set at a name, and class ANY with a specific type
 * removes one record set. Every method appends exactly one entry and returns this list, so calls
 * can be chained. The generic overload takes its type from a throwaway instance before delegating
 * to the name-and-type form.
 */
using System;
using System.Collections.Generic;

namespace Makaretu.Dns
{
    /// <summary>
    ///   A list of updated <see cref="ResourceRecord">resources</see> for an Update.
    /// </summary>
    /// <remarks>
    ///   Uses the <b>add to a container</b> to build a list of resource records 
    ///   that is to be updated.
    /// </remarks>
    public class UpdateResourceList : List<ResourceRecord>
    {
        /// <summary>
        ///   Adds the resource record to the end of this collection.
        /// </summary>
        /// <param name="resource"></param>
        /// <returns>
        ///   The <b>UpdateResourceList</b> that was updated.
        /// </returns>
        public UpdateResourceList AddResource(ResourceRecord resource)
        {
            // The record goes in unchanged, so its own class and TTL mark it as an addition rather
            // than a deletion.
            Add(resource);
            return this;
        }

        /// <summary>
        ///   Adds the resource record to the end of this collection to delete.
        /// </summary>
        /// <param name="resource"></param>
        /// <returns>
        ///   The <b>UpdateResourceList</b> that was updated.
        /// </returns>
        /// <remarks>
        ///   The specific <see cref="ResourceRecord"/> is deleted.
        /// </remarks>
        public UpdateResourceList DeleteResource(ResourceRecord resource)
        {
            // These assignments rewrite the caller's instance itself, not a copy. Any other list
            // or code holding that record therefore sees class None and a zero TTL afterwards.
            resource.Class = Class.None;
            resource.TTL = TimeSpan.Zero;
            Add(resource);
            return this;
        }

        /// <summary>
        ///   Adds the resource record to the end of this collection to delete.
        /// </summary>
        /// <param name="name">
        ///   The name to delete.
        /// </param>
        /// <returns>
        ///   The <b>UpdateResourceList</b> that was updated.
        /// </returns>
        /// <remarks>
        ///   All <see cref="ResourceRecord">resources</see> with the specified <paramref name="name"/> are 
        ///   deleted.
        /// </remarks>
        public UpdateResourceList DeleteResource(string name)
        {
            // Type ANY together with class ANY widens the deletion from one record set to every
            // record set stored at the name.
            ResourceRecord rr = new ResourceRecord
            {
                Name = name,
                Class = Class.ANY,
                Type = DnsType.ANY,
                TTL = TimeSpan.Zero
            };
            Add(rr);
            return this;
        }

        /// <summary>
        ///   Adds the resource record to the end of this collection to delete.
        /// </summary>
        /// <param name="name">
        ///   The name to delete.
        /// </param>
        /// <param name="type">
        ///   The resource type to delete.
        /// </param>
        /// <returns>
        ///   The <b>UpdateResourceList</b> that was updated.
        /// </returns>
        /// <remarks>
        ///   All <see cref="ResourceRecord">resources</see> with the specified <paramref name="name"/> and
        ///   <paramref name="type"/> are deleted.
        /// </remarks>
        public UpdateResourceList DeleteResource(string name, DnsType type)
        {
            // This is the same encoding as the name-only overload, but the given type narrows the
            // deletion to that single record set.
            ResourceRecord rr = new ResourceRecord
            {
                Name = name,
                Class = Class.ANY,
                Type = type,
                TTL = TimeSpan.Zero
            };
            Add(rr);
            return this;
        }

        /// <summary>
        ///   Adds the resource record to the end of this collection to delete.
        /// </summary>
        /// <param name="name">
        ///   The name to delete.
        /// </param>
        /// <returns>
        ///   The <b>UpdateResourceList</b> that was updated.
        /// </returns>
        /// <remarks>
        ///   All <see cref="ResourceRecord">resources</see> with the specified <paramref name="name"/> and
        ///   type are deleted.
        /// </remarks>
        public UpdateResourceList DeleteResource<T>(string name)
            where T : ResourceRecord, new()
        {
            // Only the Type set by T's parameterless constructor is used. The new instance is
            // discarded and never added to the list.
            return DeleteResource(name, new T().Type);
        }
    }
}
