/*
 * Copies one existing Dynamics record into a new record of the same entity, following a per-entity
 * copy definition, and records the outcome on a request row. Execute reads the entity name and the
 * source id from the Create target. It loads the single copydefinition row for that entity and
 * passes its JSON field list through GetAttributes, ValidateAttributes, BuildColumnSet and
 * AssociateAttributes in that order, each step feeding the next. The dictionary from
 * ValidateAttributes is the shared contract: its keys choose the columns retrieved, and its type
 * codes decide how each value is copied. The powerpack_copyrecord row with the target's id gets a
 * status option on success or failure, and a failure also stores the exception text before it is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPack.PowerCopy.Common;

using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace TelriNia.Xrm.PowerPack.PowerCopy.Plugins.PowerCopy
{
    public class CopyRecord : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // This runs before the try block, so an exception from this registration check is not
            // traced by the catch below and leaves the request row's status untouched.
            LicenseKeyStatus.ConfirmRegistration(new ConfigEntityInfo
            {
                EntityName = "powerpack_powercopy_config",
                NameField = "powerpack_name",
                NameFieldValue = "powercopy",
                ValueField = "powerpack_isregistered"
            }
            , "PowerCopyLicenseKey", serviceProvider);

            //Extract the tracing service for use in debugging sandboxed plug-ins.
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            //Get the plugin execution context
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            //Create an Organization Service, sending in the UserId from the context, which is the user who changed the record
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Calls made through this service run as the user from the context, so the reads, the
            // create and the status updates all use that user's privileges.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            
            tracer.Trace("Execute Copy Record Start: " + DateTime.Now.ToString());

            // This stays Guid.Empty until the target is read, and the catch block uses that to
            // tell whether there is a row whose status it can update.
            Guid id = new Guid();
            Entity copiedRecord = new Entity();
            EntityCollection results = new EntityCollection();

            try
            {
                tracer.Trace("Validating Context");
                ValidateContext(context, tracer);
                
                // this portion gets the record being saved
                tracer.Trace("Getting Copy definiton");
                // The Create target carries the copy request itself: the name of the entity to
                // copy and the id of the source record.
                copiedRecord = context.InputParameters[Utility.Target] as Entity;
                // get the id
                id = copiedRecord.Id;

                string entityType = copiedRecord.GetAttributeValue<string>("powercopy_entityname");
                // This is the id of the source record retrieved further down, not of the copy. new
                // Guid throws on a null or badly formatted string, and because id is already set
                // by then, that failure is written to the request row.
                Guid newIdCopiedRecord = new Guid(copiedRecord.GetAttributeValue<string>("powercopy_newrecordid"));
                tracer.Trace("EntityType: " + entityType);


                //Query Copy Definition Table
                results = Utility.GetCollectionOfEntities(service, new ColumnSet(true), "copydefinition", new ConditionExpression("powercopy_entityname", ConditionOperator.Equal, entityType), tracer);

                // Exactly one definition must match; finding none or several both end here with
                // the same message.
                if (results == null || results.Entities.Count > 1 || results.Entities.Count == 0)
                {
                    throw new Exception("Invalid Copy Definition For Entityname: " + entityType);
                }

                if (results.Entities.Count > 1)
                {
                    throw new Exception("There Are Too Many Copy Definitions For This Entity Type.  Make Sure An Entity Does Not Have Duplicate Copy Definitions." + entityType);
                }

                // need to get only the one result (should be only one coming down here if we passed the check above)
                Entity targetDefinition = results.Entities[0];


                // convert to list of CopyAttributesObject 
                tracer.Trace("Getting Attribute List");
                // Turns the definition's JSON field list into CopyAttribute objects, and throws if
                // that list is absent or empty.
                List<CopyAttribute> copydefinitions = GetAttributes(targetDefinition, entityType, tracer);

                // verify the attributes - this will return one dictionary object containing the name/type values that can be associated - we no longer need the list of CopyAttribute Objects
                tracer.Trace("Validating Attributes");
                // Keeps only the names that exist in the entity metadata, are not the primary key
                // and allow both create and update, each mapped to its attribute type. The
                // CopyAttribute list is not used after this step.
                Dictionary<string, AttributeTypeCode?> validateAttributeNames = ValidateAttributes(copydefinitions, entityType, service, tracer);

                // build the column set
                tracer.Trace("Generating Column Set");
                // Retrieving only the validated columns keeps unlisted or read-only fields out of
                // the copy.
                ColumnSet cs = BuildColumnSet(validateAttributeNames, tracer);

                // retrieve the record to copy
                tracer.Trace(string.Format("Getting Record to Copy: {0} : {1}", entityType,newIdCopiedRecord));
                // Reads the source record by id from the same entity type that the copy is created
                // in.
                Entity originalRecord = service.Retrieve(entityType, newIdCopiedRecord, cs);
                // associate attributes - createValues will be all of the names and values that we want to create
                tracer.Trace("Associating Attributes");
                // Builds the unsaved copy from whichever validated columns came back on the source
                // record.
                Entity newRecord = AssociateAttributes(validateAttributeNames, originalRecord, entityType, tracer);
                // create the new record in target entityType
                tracer.Trace("Creating Copied Record: " + entityType);
                // The copy has no Id set, so Create gives it a new one, which is returned here.
                Guid newRecordId = service.Create(newRecord);

                tracer.Trace(String.Format("Copied Record Created. Id = {0}",newRecordId));

                // update copied record status
                tracer.Trace("Updating copydefinition Status to Success");

                // Skipped only when the target's own id was empty, because then there is no
                // request row to update.
                if (id != Guid.Empty)
                {
                    Entity successEntity = new Entity("powerpack_copyrecord", id);
                    // The new record's id is stored as text in the name field, so the request row
                    // points at its copy.
                    successEntity["powerpack_name"] = newRecordId.ToString();
                    // This option value is written on the success path; the catch block writes a
                    // different one on failure.
                    successEntity["powerpack_copystatusoption"] = new OptionSetValue(986870001);
                    // The execution date is written as a local-time string, not as a DateTime
                    // value.
                    successEntity["powerpack_executiondate"] = DateTime.Now.ToString();

                    service.Update(successEntity);
                }

                tracer.Trace("Finishing Copy Record Sucess");

                // Returning from inside try still runs the finally trace.
                return;
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, goes to the trace log before
                // the status update is attempted.
                tracer.Trace("Something went wrong inside the PowerCopy.CopyRecord plugin. \n\n" + ex.ToString());

                // id is still empty when the failure came before the target was read, for example
                // when ValidateContext rejected the message.
                if (id != Guid.Empty)
                {
                    tracer.Trace("Updating copy definition with Failed record status.");

                    // create an entity with current Id and update filelds
                    Entity copied = new Entity("powerpack_copyrecord");
                    copied.Id = id;
                    // Mirrors the success update, but with the failure option value and the full
                    // exception text, including the stack trace.
                    copied["powerpack_copystatusoption"] = new OptionSetValue(986870002);
                    copied["powerpack_exceptionandstacktrace"] = ex.ToString();

                    service.Update(copied);

                    tracer.Trace("Finished updating failed record status.");
                }
                else
                {
                    tracer.Trace(String.Format("Unable to update status of record (couldn't find in dB). Id = {0}", id));
                }
                

                // rethrow exception
                throw;
            }
            finally
            {
                // Traced on every exit, whether the copy succeeded or the exception is being
                // rethrown.
                tracer.Trace("Copy Record Complete: " + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Builds a new entity of the target type that holds the source values for every validated
        /// attribute the retrieved record actually contains. Each dictionary entry is compared with
        /// each key of the retrieved record, so attributes absent from it are skipped, and the type
        /// code decides how the value is read. For example, with {name: String, revenue: Money} and
        /// a source holding only name, the result carries name alone.
        /// </summary>
        public Entity AssociateAttributes(Dictionary<string, AttributeTypeCode?> attributes, Entity originalRecord, string targetEntityName, ITracingService tracer)
        {
            Entity newEntity = new Entity(targetEntityName);

            try
            {
                //iterate through passed in attributes
                foreach (KeyValuePair<string, AttributeTypeCode?> attrib in attributes)
                {
                    // iterate though the attributes in the retrieve entity object from CRM - make sure something is there
                    foreach (string key in originalRecord.Attributes.Keys)
                    {
                        // Keys are compared with exact, case-sensitive string equality.
                        if (attrib.Key == key)
                        {
                            // if it's the same, then check key against retrieved record from OOB
                            if (originalRecord.Attributes.Contains(key))
                            {
                                // this is kind of ugly - but it's troubleshooting the error we got back from dynamics that says we can't set .Value on some attributes.
                                // until we test and find out how to "copy a type" we're going to use this verbose method of hard setting type.

                                switch (attrib.Value)
                                {
                                    // Values of reference types such as lookups and option sets
                                    // are assigned as the same object taken from the source
                                    // record.
                                    case AttributeTypeCode.Customer: // EntityReference
                                        newEntity[key] = originalRecord.Attributes[key];
                                        break;
                                    case AttributeTypeCode.Lookup: // EntityReference
                                        newEntity[key] = originalRecord.Attributes[key];
                                        break;
                                    case AttributeTypeCode.Owner: // EntityReference
                                        newEntity[key] = originalRecord.Attributes[key];
                                        break;
                                    case AttributeTypeCode.Money: // Money
                                        // Money is rebuilt from its decimal Value, so the copy
                                        // holds its own Money instance.
                                        newEntity[key] = new Money(originalRecord.GetAttributeValue<Money>(key).Value);
                                        break;
                                    case AttributeTypeCode.Picklist: // OptionSetValue
                                        newEntity[key] = originalRecord.Attributes[key];
                                        break;
                                    case AttributeTypeCode.State: // OptionSetValue
                                        newEntity[key] = originalRecord.Attributes[key];
                                        break;
                                    case AttributeTypeCode.Status: // OptionSetValue
                                        newEntity[key] = originalRecord.Attributes[key];
                                        break;
                                    case AttributeTypeCode.ManagedProperty: // BooleanManagedProperty
                                        newEntity[key] = originalRecord.GetAttributeValue<BooleanManagedProperty>(key);
                                        break;
                                    // From here on, each value is read back through
                                    // GetAttributeValue with the type that matches its metadata
                                    // type code.
                                    case AttributeTypeCode.Boolean: // bool
                                        newEntity[key] = originalRecord.GetAttributeValue<bool>(key);
                                        break;
                                    case AttributeTypeCode.String: // string
                                        newEntity[key] = originalRecord.GetAttributeValue<string>(key);
                                        break;
                                    case AttributeTypeCode.Integer: // int
                                        newEntity[key] = originalRecord.GetAttributeValue<int>(key);
                                        break;
                                    case AttributeTypeCode.BigInt: // long
                                        newEntity[key] = originalRecord.GetAttributeValue<long>(key);
                                        break;
                                    case AttributeTypeCode.PartyList: // EntityReference
                                        newEntity[key] = originalRecord.GetAttributeValue<EntityReference>(key);
                                        break;
                                    case AttributeTypeCode.Memo: // string
                                        newEntity[key] = originalRecord.GetAttributeValue<string>(key);
                                        break;
                                    case AttributeTypeCode.DateTime: // datetime
                                        newEntity[key] = originalRecord.GetAttributeValue<DateTime>(key);
                                        break;
                                    case AttributeTypeCode.Decimal: // decimal
                                        newEntity[key] = originalRecord.GetAttributeValue<decimal>(key);
                                        break;
                                    case AttributeTypeCode.Double: // double
                                        newEntity[key] = originalRecord.GetAttributeValue<double>(key);
                                        break;
                                    case AttributeTypeCode.EntityName: // string
                                        newEntity[key] = originalRecord.GetAttributeValue<string>(key);
                                        break;
                                    case AttributeTypeCode.Uniqueidentifier: // guid
                                        newEntity[key] = originalRecord.GetAttributeValue<Guid>(key);
                                        break;
                                    case AttributeTypeCode.CalendarRules: // Entity
                                        newEntity[key] = originalRecord.GetAttributeValue<Entity>(key);
                                        break;
                                    // Any type code without its own case, including a null code,
                                    // lands here: the value is read as a string and the code is
                                    // written to the trace.
                                    default:
                                        newEntity[key] = originalRecord.GetAttributeValue<string>(key);
                                        tracer.Trace(String.Format("Key Type: {0}", attrib.Value));
                                        break;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                tracer.Trace("Something went wrong inside the Custom Copy.AssociateAttributes method. \n\n" + ex.ToString());
                // rethrow exception
                throw;
            }

            // An empty dictionary, or a source record holding none of its columns, gives an entity
            // with only its logical name set.
            return newEntity;
        }

        /// <summary>
        /// Adds each validated attribute name as a column and ignores the type codes. An empty
        /// dictionary yields a column set with no columns.
        /// </summary>
        public static ColumnSet BuildColumnSet(Dictionary<string, AttributeTypeCode?> validatedAttributes, ITracingService tracer)
        {
            ColumnSet cs = new ColumnSet();

            try
            {
                foreach (KeyValuePair<string, AttributeTypeCode?> attrib in validatedAttributes)
                {
                    cs.AddColumn(attrib.Key);
                }
            }
            catch (Exception ex)
            {
                tracer.Trace("Something went wrong inside the Custom Copy.BuildDynamicColumnSet method. \n\n" + ex.ToString());
                // rethrow exception
                throw;
            }



            return cs;
        }


        /// <summary>
        /// Reads the powercopy_fieldstocopy JSON from the definition row and deserializes it into
        /// CopyAttribute objects through Utility.ToObjectFromJSON. Three cases throw
        /// InvalidPluginExecutionException: the attribute is absent from the row, its string is
        /// null or empty, or the parsed list is null or empty. Each error is traced and rethrown.
        /// </summary>
        public static List<CopyAttribute> GetAttributes(Entity copyDefinition, string targetEntity, ITracingService tracer)
        {
            List<CopyAttribute> copyDefList = new List<CopyAttribute>();

            try
            {
                if (!copyDefinition.Contains("powercopy_fieldstocopy"))
                {
                    throw new InvalidPluginExecutionException("No PowerCopy Definition Was Found");
                }

                string copyDefinitionString = copyDefinition.GetAttributeValue<string>("powercopy_fieldstocopy");

                if (copyDefinitionString == null || copyDefinitionString == String.Empty)
                {
                    throw new InvalidPluginExecutionException("No PowerCopy Definitions Were Found");
                }

                tracer.Trace("Converting to attribute list");
                copyDefList = Utility.ToObjectFromJSON<List<CopyAttribute>>(copyDefinitionString);

                if (copyDefList == null || copyDefList.Count == 0)
                {
                    // targetEntity is used only in this message.
                    throw new InvalidPluginExecutionException("No PowerCopy Attributes Found For Entity " + targetEntity);
                }

            }

            catch (Exception ex)
            {

                tracer.Trace("Something went wrong inside the Custom Copy.GetAttributes method. \n\n" + ex.ToString());
                // rethrow exception
                throw;
            }

            return copyDefList;
        }

        /// <summary>
        /// Fetches the entity's metadata once, then scans its attributes for an exact match to each
        /// requested name. The result maps each accepted logical name to its AttributeType. Names
        /// missing from the metadata or failing a check are dropped without error, so the
        /// dictionary can be smaller than the input.
        /// </summary>
        public static Dictionary<string, AttributeTypeCode?> ValidateAttributes(List<CopyAttribute> attributes, string entityType, IOrganizationService service, ITracingService tracer)
        {
            Dictionary<string, AttributeTypeCode?> attributeValidationList = new Dictionary<string, AttributeTypeCode?>();

            try
            {

                // make request to recieve attributes
                RetrieveEntityRequest attributeRequest = new RetrieveEntityRequest
                {
                    LogicalName = entityType,
                    EntityFilters = EntityFilters.All
                };

                // get the response back
                RetrieveEntityResponse attributeResponse = (RetrieveEntityResponse)service.Execute(attributeRequest);
                // extract the attributes
                AttributeMetadata[] attributeList = attributeResponse.EntityMetadata.Attributes;

                //iterate through the fields defined in json
                foreach (CopyAttribute item in attributes)
                {
                    // This is a linear scan of the metadata for each requested name, and the
                    // comparison is case-sensitive, so "Name" never matches the logical name
                    // "name". A match equal to the entity name plus "id", for example accountid
                    // for account, is skipped as the primary key.
                    for (int i = 0; i < attributeList.Length; i++)
                    {
                        // if they match, add it to validation list
                        if (item.attributeLogicalName == attributeList[i].LogicalName)
                        {
                            //used to eliminate primary key
                            if (attributeList[i].LogicalName == entityType + "id")
                                continue;

                            // make sure we can create and update it
                            if (attributeList[i].IsValidForCreate.Value)
                            {
                                // An attribute is kept only if it is valid for both create and
                                // update. Add throws if the JSON lists the same name twice, which
                                // fails the whole copy.
                                if (attributeList[i].IsValidForUpdate.Value)
                                {
                                    // it passes all three tests - key it off as algorhythem - not the type
                                    attributeValidationList.Add(item.attributeLogicalName, attributeList[i].AttributeType);
                                }
                            }
                                         
                        }
                   
                    }
                }

            }
            catch (Exception ex)
            {
                tracer.Trace("Something went wrong inside the Custom Copy.ValidateAttributes method. \n\n" + ex.ToString());
                // rethrow exception
                throw;
            }

            return attributeValidationList;
        }

        /// <summary>
        /// Rejects any message other than Create and any Target that is not an Entity; a context
        /// without a Target passes this check.
        /// </summary>
        public static void ValidateContext(IPluginExecutionContext context, ITracingService tracer)
        {
            if (context.MessageName != "Create")
            {
                throw new InvalidPluginExecutionException("invalid message " + context.MessageName);
            }

            if (context.InputParameters.Contains(Utility.Target))
            {
                if (!(context.InputParameters[Utility.Target] is Entity))
                {
                    throw new InvalidPluginExecutionException("invalid data - target is not an entity");
                }
            }

        }
        


    }
}
