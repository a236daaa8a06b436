/*
 * Stops a second copy definition from being saved for an entity that already has one. Execute
 * checks that the Target is an Entity, requires its powercopy_entityname, and queries existing
 * copydefinition rows with that name. Any match throws InvalidPluginExecutionException with a
 * message naming the entity. Every exception is traced and rethrown, so the save fails.
 */
using System;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using System.ServiceModel;
using TelriNia.Xrm.PowerPack.PowerCopy.Common;

namespace TelriNia.Xrm.PowerPack.PowerCopy.Plugins
{
    public class ValidateCopyDefinition : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            //Extract the tracing service for use in debugging sandboxed plug-ins.
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            //Get the plugin execution context
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            //Create an Organization Service, sending in the UserId from the context, which is the user who changed the record
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Queries run as the user from the context.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            tracer.Trace("Execute Copy Record Start: " + DateTime.Now.ToString());

            try
            {
                tracer.Trace("Validating Context");
                ValidateContext(context, tracer);

                // this portion gets the record being saved
                Entity copyDefinition = context.InputParameters[Utility.Target] as Entity;

                // The entity name is required, because without it there is nothing to check for
                // duplicates.
                if (!copyDefinition.Contains("powercopy_entityname"))
                {
                    throw new InvalidOperationException("Entity Type Is Missing");
                }

                string entityType = copyDefinition.GetAttributeValue<string>("powercopy_entityname");

                //Query Copy Definition Table for already existing records regarding this entity
                EntityCollection results = Utility.GetCollectionOfEntities(service, new ColumnSet(true), "copydefinition", new ConditionExpression("powercopy_entityname", ConditionOperator.Equal, entityType), tracer);

                // A null result skips the check and lets the save go ahead.
                if (results != null)
                {
                    // Even a single existing definition blocks this save. This one-per-entity rule
                    // is what CopyRecord relies on when it demands exactly one match.
                    if (results.Entities.Count > 0)
                    {
                        tracer.Trace(String.Format("Unable To Create New Copy Definition Because There Is Already {0} Record(s)", results.Entities.Count));
                        throw new InvalidPluginExecutionException("PowerCopy Can Only Have One Definition Per Entity. " + entityType + " Already Has A Definition.  Please update that record to modify the entity definiton.");
                    }

                }

                return;

            }
            catch (Exception ex)
            {
                tracer.Trace("Something went wrong inside the PowerCopy.ValidateCopyDefinition plugin. \n\n" + ex.ToString());
                throw;
            }
            finally
            {
                tracer.Trace("Copy Record Complete: " + DateTime.Now.ToString());
            }

        }

	/// <summary>
	/// Unlike the CopyRecord version, this does not check the message name. It only rejects a
	/// Target that is not an Entity, and a context without a Target passes.
	/// </summary>
	public static void ValidateContext(IPluginExecutionContext context, ITracingService tracer)
        {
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
