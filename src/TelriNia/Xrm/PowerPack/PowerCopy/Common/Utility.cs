/*
 * Converts objects to and from JSON with DataContractJsonSerializer, and runs a one-condition
 * RetrieveMultiple query that returns null instead of an empty collection.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using TelriNia.Xrm.PowerPack.PowerCopy.Common;

namespace TelriNia.Xrm.PowerPack.PowerCopy.Common
{
    public class Utility
    {
        /// <summary>
        /// Name of the input parameter that carries the record a plug-in runs on.
        /// </summary>
        public const string Target = "Target";

        public static T ToObjectFromJSON<T>(string json)
        {
            // The string is turned into UTF-16 bytes through Encoding.Unicode, since the
            // serializer reads from a stream rather than from text.
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                var ds = new DataContractJsonSerializer(typeof(T));
                return (T)ds.ReadObject(ms);
            }
        }
        public static string ToJSONString(Object obj)
        {
            var stream = new MemoryStream();
            // The runtime type of obj picks the data contract, so a null obj throws before
            // anything is written.
            var serializer = new DataContractJsonSerializer(obj.GetType());
            serializer.WriteObject(stream, obj);
            // Writing leaves the position at the end; without rewinding, ReadToEnd would return an
            // empty string.
            stream.Position = 0;
            var sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }
        public static EntityCollection GetCollectionOfEntities(IOrganizationService service, ColumnSet columnSet, string entityName, ConditionExpression expression, ITracingService tracer)
        {
            QueryExpression query = new QueryExpression
            {
                EntityName = entityName,
                ColumnSet = columnSet,
                Criteria =
                {
                    Filters =
                    {
                        new FilterExpression
                        {
                            // With a single condition the And operator does not change which
                            // records match.
                            FilterOperator = LogicalOperator.And,
                            Conditions =
                            {
                                expression
                            }
                        }
                    }
                }
            };

            EntityCollection result = service.RetrieveMultiple(query);
            tracer.Trace("records count " + result.Entities.Count);
            // A query with no matches returns null, not an empty collection, so callers must test
            // for null before reading Entities.
            if (result.Entities.Count > 0)
            {
                return result;
            }
            return null;
        }
    }
}
