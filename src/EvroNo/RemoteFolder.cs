using System;
namespace EvroNo
{
    [Serializable]
    public class RemoteFolder
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public RemoteFolder(int id, string name)
        {
            Id = id;
            Name = name;
        }
        public RemoteFolder(string presentation)
        {
            // Only the enclosing braces are stripped, so braces in the name stay; splitting at the
            // first comma only keeps commas in the name.
            string[] parts = presentation.Substring(1, presentation.Length - 2).Split(new char[] { ',' }, 2);
            Id = Int32.Parse(parts[0]);
            Name = parts[1];
        }
        public override string ToString()
        {
            return Name;
        }
        public override bool Equals(object obj)
        {
            RemoteFolder o = obj as RemoteFolder;
            if (o == null)
            {
                return false;
            }
            return Id == o.Id;
        }
        /// <summary>
        /// Returns the Id so folders that are equal by Id hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Id;
        }
        public string Serialize()
        {
            return "{" + Id.ToString() + "," + Name + "}";
        }
    }
}
