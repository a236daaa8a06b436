namespace TelriNia.Xrm.PowerPack.Registration
{
	/// <summary>
	/// Names the record that holds a setting: the entity, its name and value fields, and the name
	/// that selects the row.
	/// </summary>
	public class ConfigEntityInfo
	{
		private string m_strEntityName;
		public string EntityName
		{ get { return m_strEntityName; } set { m_strEntityName = value; } }

		private string m_strNameField;
		public string NameField
		{ get { return m_strNameField; } set { m_strNameField = value; } }

		private string m_strValueField;
		public string ValueField
		{ get { return m_strValueField; } set { m_strValueField = value; } }

		private string m_strNameFieldValue;
		public string NameFieldValue
		{ get { return m_strNameFieldValue; } set { m_strNameFieldValue = value; } }
	}
}
