/*
 * Looks up records of one entity type by a name field and can delete the ones that exist. The
 * first call to AllExist, AnyExist or DeleteAll runs CheckForComponents and caches one
 * SearchResult per requested name in m_asrComponents. Later calls reuse that cache, so records
 * created or deleted afterwards are not seen by this instance. DeleteAll removes plug-in
 * assemblies through DeletePluginAssembly, which clears their images, steps and types first.
 * Records of any other entity are deleted directly by Id.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TelriNia.Xrm.PowerPack.Configuration
{
    public class SolutionComponentManager
    {
        protected string m_strEntityName;
        protected string m_strNameField;

        protected string[] m_astrNames;

        protected IOrganizationService m_svc;

        /// <summary>
        /// Stays null until the first query. After that it holds one entry per element of
        /// m_astrNames, in the same order.
        /// </summary>
        protected SearchResult[] m_asrComponents;

        public SolutionComponentManager(string strEntityName, string strNameField, string[] astrNames, IOrganizationService svc)
        {
            m_strEntityName =strEntityName;
            m_strNameField = strNameField;
            m_astrNames = astrNames;
            m_svc = svc;
        }


        /// <summary>
        /// Returns false at the first name that matched no record, and true only when every
        /// requested name was found.
        /// </summary>
        public bool AllExist()
        {
            if (m_asrComponents == null)
                m_asrComponents = CheckForComponents();

            foreach (SearchResult sr in m_asrComponents)
            {
                if (!sr.Found)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true at the first name that matched a record, and false when none did.
        /// </summary>
        public bool AnyExist()
        {
            if (m_asrComponents == null)
                m_asrComponents = CheckForComponents();

            foreach (SearchResult sr in m_asrComponents)
            {
                if (sr.Found)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Checks only the names given against the cached results. A name that was not passed to
        /// the constructor throws ArgumentException instead of returning false. Example:
        /// constructed with A and B where only A was found, {A} gives true, {B} gives false and {C}
        /// throws.
        /// </summary>
        public bool AllExist(string[] astrName)
        {
            if (m_asrComponents == null)
                m_asrComponents = CheckForComponents();

            foreach (string strName in astrName)
            {
                bool boolFound = false;
                foreach (SearchResult sr in m_asrComponents)
                {
                    if (sr.Name == strName)
                    {
                        if (!sr.Found)
                        {
                            return false;
                        }
                        boolFound = true;
                        break;
                    }
                }

                //  This case should never happen because the search would only find something we are looking for
                if (!boolFound)
                {
                    throw new ArgumentException("Name " + strName + " not found.");
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes in the order of the cached results, and an exception from a delete stops the
        /// loop, leaving later names in place. The Found flags are not reset, so the existence
        /// checks on this instance keep their earlier answers.
        /// </summary>
        public void DeleteAll( )
        {
            if (m_asrComponents == null)
                m_asrComponents = CheckForComponents();


            foreach (SearchResult sr in m_asrComponents)
            {
                if (sr.Found)
                {
                    // Because the entity name is compared ignoring case, any casing of the plug-in
                    // assembly entity name takes the dependent-delete path.
                    if (m_strEntityName.Equals(CrmSchema.PluginAssemblyEntityName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // delete the dependent components before deleting the plugin assembly
                        DeletePluginAssembly(sr.Name, sr.Id);
                    }
                    else
                    {
                        m_svc.Delete(m_strEntityName, sr.Id);
                    }
                }
            }
        }

        /// <summary>
        /// A single RetrieveMultiple fetches all the names with an In condition. Matching is then
        /// done in memory with an exact, case-sensitive string comparison, so a returned record
        /// whose name differs only in case stays not found. When two records share a name, only the
        /// first one's Id is kept. Example: names [A, B] with one record B returns [A not found, B
        /// found with B's Id].
        /// </summary>
        protected SearchResult[] CheckForComponents()
        {
            QueryExpression query = new QueryExpression(m_strEntityName);

            query.ColumnSet = new ColumnSet(m_strNameField);
            query.Criteria.AddCondition(m_strNameField, ConditionOperator.In, m_astrNames);

            EntityCollection ec = m_svc.RetrieveMultiple(query);

            SearchResult[] asr = new SearchResult[m_astrNames.Length];

            for (int i = 0; i < m_astrNames.Length; i++)
            {
                asr[i] = new SearchResult(m_astrNames[i]);
                foreach (var ent in ec.Entities)
                {
                    if (ent.GetAttributeValue<string>(m_strNameField) == m_astrNames[i])
                    {
                        asr[i].Found = true;
                        asr[i].Id = ent.Id;
                        break;
                    }
                }
            }
            return asr;
        }

        /// <summary>
        /// Starts as not found with Guid.Empty as its Id; CheckForComponents sets Found and Id when
        /// a record matches.
        /// </summary>
        protected class SearchResult
        {
            private string m_strName;
            private bool m_boolFound;
            private Guid m_id;

            public SearchResult(string strName)
            {
                Name = strName;
                Found = false;
            }

            public string Name
            {
                get
                {
                    return m_strName;
                }
                set
                {
                    m_strName = value;
                }
            }

            public bool Found
            {
                get
                {
                    return m_boolFound;
                }
                set
                {
                    m_boolFound = value;
                }
            }
            public Guid Id
            {
                get
                {
                    return m_id;
                }
                set
                {
                    m_id = value;
                }
            }
        }

        /// <summary>
        /// Joins assembly to steps to step images, deletes each image found, then each step, the
        /// assembly's plug-in types and the assembly. The query filters by name, not by the given Id.
        /// </summary>
        protected void DeletePluginAssembly(string strPluginAssemblyName, Guid idPlugInAssembly)
        {
            QueryExpression query = new QueryExpression(CrmSchema.PluginAssemblyEntityName);
            query.ColumnSet = new ColumnSet(CrmSchema.PluginAssembly.Id);
            query.Criteria.AddCondition(CrmSchema.PluginAssembly.Name, ConditionOperator.Equal, strPluginAssemblyName);

            // The inner join means rows come back only for assemblies that have steps, one for each
            // image of a step or for a step without images; an assembly with none is still deleted at
            // the end.
            LinkEntity linkSteps = new LinkEntity(CrmSchema.PluginAssemblyEntityName, CrmSchema.SdkMessageProcessingStepEntityName, CrmSchema.PluginAssembly.Id, CrmSchema.PluginAssembly.Id, JoinOperator.Inner);
            linkSteps.Columns = new ColumnSet(CrmSchema.SdkMessageProcessingStep.Id);
            linkSteps.EntityAlias = CrmSchema.SdkMessageProcessingStep._Alias;
            query.LinkEntities.Add(linkSteps);

            // This is a left outer join, so a step without images still yields a row that has no
            // image key.
            LinkEntity linkImages = new LinkEntity(CrmSchema.SdkMessageProcessingStepEntityName, CrmSchema.SdkMessageProcessingStepImageEntityName, CrmSchema.SdkMessageProcessingStep.Id, CrmSchema.SdkMessageProcessingStep.Id, JoinOperator.LeftOuter);
            linkImages.Columns = new ColumnSet(CrmSchema.SdkMessageProcessingStepImage.PrimaryKeyAttribute);
            linkImages.EntityAlias = CrmSchema.SdkMessageProcessingStepImage._Alias;
            linkSteps.LinkEntities.Add(linkImages);

            // Linked columns come back as AliasedValue attributes keyed by alias, a dot and the
            // column name, so these two keys read the image Id and the step Id out of each row.
            string strAliasedKey = CrmSchema.SdkMessageProcessingStepImage._Alias + "." + CrmSchema.SdkMessageProcessingStepImage.PrimaryKeyAttribute;
            string strStepKey = CrmSchema.SdkMessageProcessingStep._Alias + "." + CrmSchema.SdkMessageProcessingStep.Id;
            // A step with several images appears in several rows, so this list keeps each step Id
            // once. Example: step S with images I1 and I2 gives the rows (S, I1) and (S, I2); both
            // images are deleted and S is listed once.
            List<Guid> lstSteps = new List<Guid>();

            var results = m_svc.RetrieveMultiple(query);

            foreach (var result in results.Entities)
            {
                // Each row carries at most one image key; rows without it delete no image.
                if (result.Attributes.ContainsKey(strAliasedKey))
                {
                    Guid idImage = (Guid)(result.GetAttributeValue<AliasedValue>(strAliasedKey).Value);

                    m_svc.Delete(CrmSchema.SdkMessageProcessingStepImageEntityName, idImage);
                }

                // The step link is an inner join, so every row carries a step Id to read here.
                Guid idStep = (Guid)(result.GetAttributeValue<AliasedValue>(strStepKey).Value);
                if (!lstSteps.Contains(idStep))
                    lstSteps.Add(idStep);
            }

            // The steps go once their images are removed, then the plug-in types that they ran.
            foreach (Guid idStep in lstSteps)
                m_svc.Delete(CrmSchema.SdkMessageProcessingStepEntityName, idStep);

            // Plug-in types are selected by the assembly Id passed in. No column set is given
            // because only each record's Id is used for the delete.
            QueryExpression queryTypes = new QueryExpression(CrmSchema.PluginTypeEntityName);
            queryTypes.Criteria.AddCondition(CrmSchema.PluginAssembly.Id, ConditionOperator.Equal, idPlugInAssembly);
            foreach (var type in m_svc.RetrieveMultiple(queryTypes).Entities)
                m_svc.Delete(CrmSchema.PluginTypeEntityName, type.Id);

            // The assembly is deleted only after all of its images, steps and types have been removed.
            m_svc.Delete(CrmSchema.PluginAssemblyEntityName, idPlugInAssembly);
        }
    }
}
