// Stand-in for AWAI.Framework, the Act! and Kupid client library, which can't be had here; not the real library.
// Its CRM is a JSON file: ApiSettings.ServerUrl is the folder and Database the file's name in it, holding
// Users (ID, Name, Password), Fields (Name, DisplayName, Type, IsCustom), HistoryTypes (ID) and
// Contacts (ID and field values; RecType "CO" for a contact, another value for a database user).
// Histories and attachments created through it are appended to "<Database>.histories.jsonl" beside that file.
// Only the members that ActManager calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AWAI.Framework.Classes;
using AWAI.Framework.Filtering;
using KAPI.Classes.Fields;
using Newtonsoft.Json;

namespace AWAI.Framework
{
    public class AWAIFramework
    {
        private readonly string _dataFile;
        private readonly string _username;
        private readonly string _password;

        public AWAIFramework(string serverUrl, string database, string username, string password)
        {
            _dataFile = Path.Combine(serverUrl, database);
            _username = username;
            _password = password;
        }

        internal CrmData Data { get; private set; }

        public Guid CurrentUserID { get; private set; }

        public void LogIn()
        {
            Data = JsonConvert.DeserializeObject<CrmData>(File.ReadAllText(_dataFile));
            var user = Data.Users.FirstOrDefault(u => u.Name == _username && u.Password == _password);
            CurrentUserID = user?.ID ?? throw new UnauthorizedAccessException("Login failed for " + _username);
        }

        public List<Field> GetFields(RecordType recordType)
        {
            return Data.Fields.ToList<Field>();
        }

        public List<Contact> GetContacts(List<FilterCriteria> criteria)
        {
            var contacts = Data.Contacts.Where(c => FilterCriteria.Matches(criteria, c)).Select(c => new Contact { ID = Guid.Parse(c["ID"]) }).ToList();
            if (contacts.Count == 0)
                throw new Exception("Contacts Not Found");
            return contacts;
        }

        public Classes.HistoryType.HistoryType GetHistoryTypeById(int id)
        {
            return Data.HistoryTypes.FirstOrDefault(t => t.ID == id) ?? throw new Exception("History type does not exist: " + id);
        }

        public History CreateHistory(History history, HistoryFormat format)
        {
            history.ID = Guid.NewGuid();
            AppendRecord(history);
            return history;
        }

        public void CreateAttachmentForHistory(Guid historyId, byte[] bytes, string name)
        {
            AppendRecord(new { HistoryID = historyId, AttachmentName = name, Attachment = bytes });
        }

        private void AppendRecord(object record)
        {
            File.AppendAllText(_dataFile + ".histories.jsonl", JsonConvert.SerializeObject(record) + Environment.NewLine);
        }
    }

    /// <summary>
    /// Kupid's framework: the same calls on the same kind of data file, its fields as DBField
    /// </summary>
    public class KAPIFramework : AWAIFramework
    {
        public KAPIFramework(string serverUrl, string database, string username, string password)
            : base(serverUrl, database, username, password)
        {
        }

        public List<DBField> GetFields(string recordType)
        {
            return Data.Fields;
        }
    }

    internal class CrmData
    {
        public List<CrmUser> Users { get; set; }
        public List<DBField> Fields { get; set; }
        public List<Classes.HistoryType.HistoryType> HistoryTypes { get; set; }
        public List<Dictionary<string, string>> Contacts { get; set; }
    }

    internal class CrmUser
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
    }
}

namespace AWAI.Framework.Classes
{
    public enum RecordType { Contact }

    public enum FieldType { Text, Email }

    public enum HistoryFormat { Text }

    public class Field
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public FieldType Type { get; set; }
        public bool IsCustom { get; set; }
    }

    public class Contact
    {
        public Guid ID { get; set; }
    }

    public class ContactLink
    {
        public Guid ID { get; set; }
    }

    public class History
    {
        public Guid ID { get; set; }
        public List<ContactLink> Contacts { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Regarding { get; set; }
        public int HistoryTypeID { get; set; }
        public string Details { get; set; }
        public Guid ManageUserID { get; set; }
        public Guid CreateUserID { get; set; }
    }
}

namespace AWAI.Framework.Classes.HistoryType
{
    public class HistoryType
    {
        public int ID { get; set; }
    }
}

namespace KAPI.Classes.Fields
{
    public class DBField : AWAI.Framework.Classes.Field
    {
    }
}

namespace AWAI.Framework.Filtering
{
    public enum Operator { EqualTo, NotEqualTo }

    /// <summary>
    /// How a criterion joins the next one: Blank joins as And
    /// </summary>
    public enum AndOr { Blank, Or }

    public class FilterCriteria
    {
        public string LeftBracket { get; set; }
        public string FieldName { get; set; }
        public Operator Operator { get; set; }
        public string Value { get; set; }
        public string RightBracket { get; set; }
        public AndOr AndOr { get; set; }
        public bool IsCustomField { get; set; }
        public bool CaseInsensitiveSearch { get; set; }

        /// <summary>
        /// Evaluates the criteria on a record's field values: brackets first, then And before Or
        /// </summary>
        internal static bool Matches(List<FilterCriteria> criteria, Dictionary<string, string> record)
        {
            var tokens = new List<object>();
            for (int i = 0; i < criteria.Count; i++)
            {
                tokens.AddRange((criteria[i].LeftBracket ?? "").Select(c => (object)"("));
                tokens.Add(criteria[i].Test(record));
                tokens.AddRange((criteria[i].RightBracket ?? "").Select(c => (object)")"));
                if (i < criteria.Count - 1)
                    tokens.Add(criteria[i].AndOr == AndOr.Or ? "or" : "and");
            }
            int position = 0;
            return Or(tokens, ref position);
        }

        private static bool Or(List<object> tokens, ref int position)
        {
            bool value = And(tokens, ref position);
            while (position < tokens.Count && "or".Equals(tokens[position]))
            {
                position++;
                value |= And(tokens, ref position);
            }
            return value;
        }

        private static bool And(List<object> tokens, ref int position)
        {
            bool value = Term(tokens, ref position);
            while (position < tokens.Count && "and".Equals(tokens[position]))
            {
                position++;
                value &= Term(tokens, ref position);
            }
            return value;
        }

        private static bool Term(List<object> tokens, ref int position)
        {
            if (!"(".Equals(tokens[position]))
                return (bool)tokens[position++];
            position++;
            bool value = Or(tokens, ref position);
            position++;
            return value;
        }

        private bool Test(Dictionary<string, string> record)
        {
            record.TryGetValue(FieldName, out string actual);
            if (Value == null || Value.Length < 2 || !Value.StartsWith("'") || !Value.EndsWith("'"))
                throw new Exception("Malformed filter: the value of " + FieldName + " is not a quoted string");
            string expected = Value.Substring(1, Value.Length - 2).Replace("''", "'");
            bool equal = string.Equals(actual, expected, CaseInsensitiveSearch ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            return Operator == Operator.EqualTo ? equal : !equal;
        }
    }
}
