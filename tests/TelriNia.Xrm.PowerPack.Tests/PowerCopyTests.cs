/*
 * Tests the PowerCopy plugins: CopyRecord copies a record according to the copydefinition for its
 * entity, ValidateCopyDefinition allows one definition per entity, and
 * CheckDefinitionsOnRemoveSolution keeps a managed solution while a definition uses its
 * publisher's entities. The licence check keeps its last positive result in a static, which
 * LicenceCheck can set and clear. Both test classes share one collection that does not run in
 * parallel. PowerCopyTests runs with no recorded pass, so CopyRecord is refused there.
 * PowerCopyBehindTheLicenceCheckTests records a pass before each test and clears it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrmHost;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCopy.Plugins;
using TelriNia.Xrm.PowerPack.PowerCopy.Plugins.PowerCopy;
using TelriNia.Xrm.PowerPack.Registration;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    /// <summary>
    /// The licence check keeps its last positive result in statics, so the tests that pass it and those
    /// that are refused by it run apart from the rest.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class LicenceCheckCollection
    {
        /// <summary>
        /// Both test classes name this constant in their Collection attribute, so they join the
        /// collection definition and never overlap.
        /// </summary>
        public const string Name = "Licence check";
    }

    /// <summary>
    /// A test's own way behind the licence check: records a recent positive result, as a verified key
    /// would, and sets it back to none.
    /// </summary>
    public class LicenceCheck : LicenseKeyStatus
    {
        /// <summary>
        /// The constructor is private and never called; the class only reaches the protected static
        /// members of LicenseKeyStatus.
        /// </summary>
        private LicenceCheck() : base(null, null, Guid.Empty, null, null)
        {
        }

        public static void Pass()
        {
            // Records a positive result as a verified key would, so CopyRecord passes the check
            // until Reset.
            SetLastPositiveResult();
        }

        public static void Reset()
        {
            // DateTime.MinValue means no positive result, so later tests in the collection are
            // refused again.
            s_dtLastPositiveResult = DateTime.MinValue;
        }
    }

    [Collection(LicenceCheckCollection.Name)]
    public class PowerCopyTests
    {
        internal static Entity Created(Organization org, Entity entity)
        {
            // Stores the Id returned by Create on the entity, so callers can retrieve the row or
            // reference it afterwards.
            entity.Id = org.Service.Create(entity);
            return entity;
        }

        internal static Entity CopyRequest(Organization org, Guid idSource)
        {
            // The request names the entity and carries the source record's Id as a string in
            // powercopy_newrecordid.
            return Created(org, new Entity("powerpack_copyrecord") { ["powercopy_entityname"] = "account", ["powercopy_newrecordid"] = idSource.ToString() });
        }

        internal static void Copy(Organization org, Entity request)
        {
            // Runs CopyRecord as a Create of powerpack_copyrecord at stage 40, post-operation,
            // with the request row as Target.
            XrmFakedPluginExecutionContext pctx = org.PluginContext("Create", "powerpack_copyrecord", 40);
            pctx.InputParameters["Target"] = request;
            org.Run(new CopyRecord(), pctx);
        }

        [Fact]
        public void CopyRecordWithoutAKeyRefusesAndCopiesNothing()
        {
            Organization org = Organization.Installed();
            Entity source = Created(org, new Entity("account") { ["name"] = "Contoso" });
            Created(org, new Entity("copydefinition") { ["powercopy_entityname"] = "account", ["powercopy_fieldstocopy"] = "[{\"attributeLogicalName\":\"name\"}]" });
            Entity request = CopyRequest(org, source.Id);

            // The copy must fail, but not with a TypeInitializationException; the licence code's
            // static setup must load, so the refusal comes from the check itself.
            Assert.IsNotType<TypeInitializationException>(Assert.ThrowsAny<Exception>(() => Copy(org, request)));

            // Only the source account exists and the request has no status, so the refusal came
            // before any copy and before the request was marked.
            Assert.Single(org.Context.CreateQuery("account"));
            Assert.False(org.Service.Retrieve("powerpack_copyrecord", request.Id, new ColumnSet(true)).Contains("powerpack_copystatusoption"));
        }

        private static void Validate(Organization org, Entity definition)
        {
            // Runs ValidateCopyDefinition as a Create of copydefinition at stage 20,
            // pre-operation, before the row exists.
            XrmFakedPluginExecutionContext pctx = org.PluginContext("Create", "copydefinition", 20);
            pctx.InputParameters["Target"] = definition;
            org.Run(new ValidateCopyDefinition(), pctx);
        }

        [Fact]
        public void OnlyOneCopyDefinitionPerEntity()
        {
            Organization org = Organization.Installed();
            var first = new Entity("copydefinition") { ["powercopy_entityname"] = "account" };
            // The first definition is validated before it is stored, then created, so the next
            // validation finds one existing definition for account.
            Validate(org, first);
            Created(org, first);

            var ex = Assert.Throws<InvalidPluginExecutionException>(() => Validate(org, new Entity("copydefinition") { ["powercopy_entityname"] = "account" }));
            Assert.StartsWith("PowerCopy Can Only Have One Definition Per Entity. account Already Has A Definition.", ex.Message);
            // A definition for another entity still passes while account has one.
            Validate(org, new Entity("copydefinition") { ["powercopy_entityname"] = "contact" });

            // A definition with no entity name fails with an InvalidOperationException and not
            // with a plugin exception.
            Assert.Equal("Entity Type Is Missing",
                         Assert.Throws<InvalidOperationException>(() => Validate(org, new Entity("copydefinition"))).Message);
        }

        private static void RemoveSolution(Organization org, Entity preImage)
        {
            // Runs the check as a Delete of solution at stage 20; the image goes in under
            // "preDelete" only when one is given, so a null lets a test leave it out.
            XrmFakedPluginExecutionContext pctx = org.PluginContext("Delete", "solution", 20);
            if (preImage != null)
            {
                pctx.PreEntityImages["preDelete"] = preImage;
            }
            org.Run(new CheckDefinitionsOnRemoveSolution(), pctx);
        }

        [Fact]
        public void ManagedSolutionStaysWhileACopyDefinitionUsesItsEntities()
        {
            Organization org = Organization.Installed();
            EntityReference contoso = Created(org, new Entity("publisher") { ["customizationprefix"] = "contoso" }).ToEntityReference();
            EntityReference fabrikam = Created(org, new Entity("publisher") { ["customizationprefix"] = "fabrikam" }).ToEntityReference();
            // This definition's entity carries the first publisher's customization prefix.
            Created(org, new Entity("copydefinition") { ["powercopy_entityname"] = "contoso_project" });

            // Removing a managed solution of the first publisher is refused; the same removal for
            // the other publisher, or for an unmanaged solution of the first, goes through.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => RemoveSolution(org, new Entity("solution") { ["ismanaged"] = true, ["publisherid"] = contoso }));
            Assert.Equal("This solution cannot be removed while its definitions are still in use.", ex.Message);
            RemoveSolution(org, new Entity("solution") { ["ismanaged"] = true, ["publisherid"] = fabrikam });
            RemoveSolution(org, new Entity("solution") { ["ismanaged"] = false, ["publisherid"] = contoso });
        }

        /// <summary>
        /// Supplies one value per type code. The BigInt value is 5,000,000,000, more than
        /// int.MaxValue (2,147,483,647), so narrowing it to int would change it.
        /// </summary>
        public static TheoryData<AttributeTypeCode, object> TypedValues()
        {
            return new TheoryData<AttributeTypeCode, object>
            {
                { AttributeTypeCode.Owner, new EntityReference("systemuser", Guid.NewGuid()) },
                { AttributeTypeCode.Status, new OptionSetValue(2) },
                { AttributeTypeCode.Uniqueidentifier, Guid.NewGuid() },
                { AttributeTypeCode.BigInt, 5000000000L }
            };
        }

        [Theory]
        [MemberData(nameof(TypedValues))]
        public void CopiedFieldsKeepTheirType(AttributeTypeCode type, object value)
        {
            var source = new Entity("account", Guid.NewGuid()) { ["field"] = value };
            // Maps the single field to the given type and copies it straight from an in-memory
            // source; the copy must hold a value equal to the source's.
            Entity copy = new CopyRecord().AssociateAttributes(new Dictionary<string, AttributeTypeCode?> { ["field"] = type }, source, "account",
                                                                 Organization.Installed().Context.GetTracingService());
            Assert.Equal(value, copy["field"]);
        }

        [Fact]
        public void RemoveSolutionWithoutPreImageOrIsManagedIsAConfigurationError()
        {
            Organization org = Organization.Installed();
            // Assert.Throws needs the exact type System.Exception. No pre-image gives a
            // configuration-problem message, and an image without ismanaged gives a message naming
            // that attribute.
            Assert.Contains("configuration problem", Assert.Throws<Exception>(() => RemoveSolution(org, null)).Message);
            Assert.Contains("'ismanaged'", Assert.Throws<Exception>(() => RemoveSolution(org, new Entity("solution"))).Message);
        }
    }

    [Collection(LicenceCheckCollection.Name)]
    public class PowerCopyBehindTheLicenceCheckTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a recorded pass,
        /// and Dispose clears it afterwards.
        /// </summary>
        public PowerCopyBehindTheLicenceCheckTests()
        {
            LicenceCheck.Pass();
        }

        public void Dispose()
        {
            LicenceCheck.Reset();
        }

        [Fact]
        public void CopyRecordCopiesTheDefinitionsValidFields()
        {
            Organization org = Organization.Installed();
            var contact = new EntityReference("contact", Guid.NewGuid());
            // The source carries text, money, option set, lookup and integer values, so each
            // attribute type passes through the copy.
            Entity source = PowerCopyTests.Created(org, new Entity("account")
            {
                ["name"] = "Contoso", ["revenue"] = new Money(1250.5m), ["industrycode"] = new OptionSetValue(7),
                ["primarycontactid"] = contact, ["numberofemployees"] = 40
            });
            // Builds a JSON array with one {"attributeLogicalName":"..."} object per name, for
            // example [{"attributeLogicalName":"accountid"},{"attributeLogicalName":"name"},...].
            PowerCopyTests.Created(org, new Entity("copydefinition")
            {
                ["powercopy_entityname"] = "account",
                ["powercopy_fieldstocopy"] = "[" + string.Join(",", new[] { "accountid", "name", "revenue", "industrycode", "primarycontactid", "numberofemployees" }
                                                                      .Select(strName => "{\"attributeLogicalName\":\"" + strName + "\"}")) + "]"
            });
            Entity request = PowerCopyTests.CopyRequest(org, source.Id);

            PowerCopyTests.Copy(org, request);

            // The copy is the only account whose Id differs from the source's.
            Entity copy = org.Context.CreateQuery("account").Single(a => a.Id != source.Id);
            Assert.Equal("Contoso", copy.GetAttributeValue<string>("name"));
            Assert.Equal(1250.5m, copy.GetAttributeValue<Money>("revenue").Value);
            Assert.Equal(7, copy.GetAttributeValue<OptionSetValue>("industrycode").Value);
            Assert.Equal(contact, copy.GetAttributeValue<EntityReference>("primarycontactid"));
            // numberofemployees is listed in the definition and set on the source, yet the copy
            // does not carry it.
            Assert.False(copy.Contains("numberofemployees"));

            Entity done = org.Service.Retrieve("powerpack_copyrecord", request.Id, new ColumnSet(true));
            // After a successful copy, the request holds status 986870001 and its name holds the
            // new record's Id.
            Assert.Equal(986870001, done.GetAttributeValue<OptionSetValue>("powerpack_copystatusoption").Value);
            Assert.Equal(copy.Id.ToString(), done.GetAttributeValue<string>("powerpack_name"));
        }

        [Theory]
        [InlineData(null, "Invalid Copy Definition For Entityname: account")]
        [InlineData("[]", "No PowerCopy Attributes Found For Entity account")]
        public void CopyWithoutAUsableDefinitionMarksTheRequestFailedAndRethrows(string strFieldsToCopy, string strError)
        {
            Organization org = Organization.Installed();
            Entity source = PowerCopyTests.Created(org, new Entity("account") { ["name"] = "Contoso" });
            // A null means no definition is stored, which gives the invalid-definition error; "[]"
            // stores a definition whose field list is empty.
            if (strFieldsToCopy != null)
            {
                PowerCopyTests.Created(org, new Entity("copydefinition") { ["powercopy_entityname"] = "account", ["powercopy_fieldstocopy"] = strFieldsToCopy });
            }
            Entity request = PowerCopyTests.CopyRequest(org, source.Id);

            // The exception is rethrown with its message intact, after the request is marked with
            // status 986870002 and the exception text, and no account has been created.
            Assert.Equal(strError, Assert.ThrowsAny<Exception>(() => PowerCopyTests.Copy(org, request)).Message);

            Entity failed = org.Service.Retrieve("powerpack_copyrecord", request.Id, new ColumnSet(true));
            Assert.Equal(986870002, failed.GetAttributeValue<OptionSetValue>("powerpack_copystatusoption").Value);
            Assert.Contains(strError, failed.GetAttributeValue<string>("powerpack_exceptionandstacktrace"));
            Assert.Single(org.Context.CreateQuery("account"));
        }
    }
}
