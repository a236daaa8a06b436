using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;

namespace TelriNia.Xrm.PowerPack.PowerCopy.Plugins
{
	public class CheckDefinitionsOnRemoveSolution : IPlugin
	{
		public CheckDefinitionsOnRemoveSolution()
		{ }

		public void Execute(IServiceProvider serviceProvider)
		{
			// Resolve the interfaces.
			ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
			if (tracingService == null)
				throw new InvalidPluginExecutionException("Tracing is not available.");

			// Obtain the execution context service from the service provider.
			IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

			// Obtain the organization service reference.
			IOrganizationService service = ((IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(context.UserId);

			// Get the pre-image.
			if (!context.PreEntityImages.Contains("preDelete") || context.PreEntityImages["preDelete"] == null)
				throw new Exception("No entity pre-image exists for plugin, this is a configuration problem.");

			Entity solutionPreImage = context.PreEntityImages["preDelete"];

			// No work to do if the solution is unmanaged
			if (!solutionPreImage.Contains("ismanaged"))
				throw new Exception("Solution is missing the 'ismanaged' attribute, but this should be here.");

			// Boolean.ToString gives "True", so only a managed solution reaches the definitions
			// check.
			if (solutionPreImage["ismanaged"].ToString() == "True")
			{
				// The solution's publisher gives the prefix of the entities that the solution brings.
				QueryExpression query = new QueryExpression("publisher");
				query.ColumnSet.AddColumns("customizationprefix", "publisherid");
				query.Criteria.AddCondition("publisherid", ConditionOperator.Equal, solutionPreImage.GetAttributeValue<EntityReference>("publisherid").Id);
				query.TopCount = 1;
				EntityCollection ec = service.RetrieveMultiple(query);

				if (ec.Entities.Count > 0)
				{
					// TopCount 1 is enough to know whether a copy definition of such an entity exists.
					QueryExpression queryDefinitions = new QueryExpression("copydefinition");
					queryDefinitions.Criteria.AddCondition("powercopy_entityname", ConditionOperator.BeginsWith, ec.Entities[0].GetAttributeValue<string>("customizationprefix") + "_");
					queryDefinitions.TopCount = 1;

					// Cancel delete of the managed solution while a copy definition uses one of its entities.
					if (service.RetrieveMultiple(queryDefinitions).Entities.Count > 0)
						throw new InvalidPluginExecutionException("This solution cannot be removed while its definitions are still in use.");
				}
			}

		}
	}
}
