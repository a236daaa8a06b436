// Stand-in for the Dynamics host: answers the organization messages that the PowerPack sends and
// FakeXrmEasy's open-source edition refuses or answers with fixed values, from the organization's data.
using System;
using System.Linq;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Organization;

namespace CrmHost
{
    public abstract class OrganizationMessage<TRequest> : IFakeMessageExecutor where TRequest : OrganizationRequest
    {
        public bool CanExecute(OrganizationRequest request)
        {
            return request is TRequest;
        }

        public Type GetResponsibleRequestType()
        {
            return typeof(TRequest);
        }

        public abstract OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx);

        protected static Entity Organization(IXrmFakedContext ctx)
        {
            // The first organization row stands for the organization. With none seeded, First
            // throws, whereas Dynamics always has its own organization record.
            return ctx.CreateQuery("organization").First();
        }
    }

    public class RetrieveVersionMessage : OrganizationMessage<RetrieveVersionRequest>
    {
        public override OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var response = new RetrieveVersionResponse();
            // The version is read from the seeded organization row rather than from a running
            // server.
            response.Results["Version"] = Organization(ctx).GetAttributeValue<string>("version");
            return response;
        }
    }

    public class RetrieveCurrentOrganizationMessage : OrganizationMessage<RetrieveCurrentOrganizationRequest>
    {
        public override OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            Entity org = Organization(ctx);
            var response = new RetrieveCurrentOrganizationResponse();
            response.Results["Detail"] = new OrganizationDetail
            {
                OrganizationId = org.Id,
                UniqueName = org.GetAttributeValue<string>("uniquename"),
                FriendlyName = org.GetAttributeValue<string>("friendlyname"),
                OrganizationVersion = org.GetAttributeValue<string>("version")
            };
            return response;
        }
    }

    public class RetrieveOrganizationResourcesMessage : OrganizationMessage<RetrieveOrganizationResourcesRequest>
    {
        public override OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var response = new RetrieveOrganizationResourcesResponse();
            response.Results["OrganizationResources"] = new OrganizationResources
            {
                CurrentNumberOfActiveUsers = ctx.CreateQuery("systemuser").AsEnumerable().Count(u => !u.GetAttributeValue<bool>("isdisabled"))
            };
            return response;
        }
    }
}
