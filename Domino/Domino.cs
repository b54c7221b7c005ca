using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Forms;
using Domino;
using Domino.Run;

namespace Domino {
	/// <summary>
	/// This class supports saving and restoring of convenient object representation for the forms.
	/// Goal of the class is a reducing dependency from concreate form and making easier for user
	/// to restore his forms look
	/// </summary>
	public class CfgObject:XmlFile {
		/// <summary>
		/// Create the object representation: create new or load from diskand restore.
		/// </summary>
		/// <param name="name">Unique name of the form to restore it's propertices</param>
		/// <returns>New representation of the form.</returns>
		public static CfgObject Create(String name) {
			// Forms are cached by name, so every call with the same name returns one shared object
			// and one set of properties.
			CfgObject value;
			if(Objects.TryGetValue(name,out value))
				return value;
			value=new CfgObject(name);
			Objects[name]=value;
			return value;
		}

		//-------------------------------------------------

		/// <summary>
		/// Unique name of the form
		/// </summary>
		public readonly String Name;

		//-------------------------------------------------

		private static Dictionary<String,CfgObject> Objects=new Dictionary<String,CfgObject>();

		//-------------------------------------------------

		private Dictionary<String,String> Props=new Dictionary<string,string>();

		//-------------------------------------------------

		private CfgObject(String name):base(Path.Combine(Workplace.DIRECTORY.DEFAULTS,"forms"),name+".xml",name) {
			// The base class is handed the defaults forms folder, the file name built from the
			// form name plus ".xml", and the name itself.
			Name=name;
		}

		//-------------------------------------------------

		protected override void ReadElement(XmlReader r, String name) {
			// Only "p" elements carry properties; any other element in the file is ignored.
			if (name!="p") 
				return;
			String nameProp=r.GetAttribute("n");
			String value=r.GetAttribute("v");
			// Entries missing either a name or a value are dropped, so a stored property can never
			// be empty after a reload.
			if(String.IsNullOrEmpty(nameProp) || String.IsNullOrEmpty(value))
				return;
			Props[nameProp]=value;
		}

		//-------------------------------------------------

		protected override void WriteContent(XmlWriter w) {
			foreach(KeyValuePair<String,String> v in Props) {
				w.WriteStartElement("p");
				w.WriteAttributeString("n",v.Key);
				w.WriteAttributeString("v",v.Value);
				w.WriteEndElement();
			}
		}

		//-------------------------------------------------

		public void SetProp(String name,String value) {
			Props[name]=value;
		}

		//-------------------------------------------------

		public String GetProp(String name) {
			// A missing property comes back as an empty string rather than null, so callers can
			// use the result without a null check.
			String value;
			if(Props.TryGetValue(name,out value))
				return value;
			return String.Empty;
		}
		//-------------------------------------------------

		public void SetLong(String name, int value) {
			Props[name]=value.ToString();
		}

		//-------------------------------------------------

		public int GetLong(String name) {
			// A missing or non-numeric value reads as 0, which LoadSizes treats as "nothing
			// saved".
			String s;
			if(Props.TryGetValue(name,out s)) {
				int value;
				if (Int32.TryParse(s,out value)) {
					return value;
				}
			}
			return 0;
		}

		//-------------------------------------------------

		/// <summary>
		/// Load form size from saved values. Act as overload of the System.Windows.Forms.Control.Load event
		/// </summary>
		/// <param name="form">Form for restoring look</param>
		public void LoadSizes(System.Windows.Forms.Form form) {
			String sw;
			int wd;
			// A zero or unparsable width leaves the designer size in place instead of collapsing
			// the form.
			if(Props.TryGetValue("width",out sw) && Int32.TryParse(sw,out wd) && wd!=0)
				form.Width=wd;
			if(Props.TryGetValue("height",out sw) && Int32.TryParse(sw,out wd) && wd!=0)
				form.Height=wd;
		}

		//-------------------------------------------------

		/// <summary>
		/// Save form size to use it next time. Act as overload of the System.Windows.Forms.Control.FormClosed event
		/// </summary>
		/// <param name="form">Form for saving look</param>
		public void SaveSizes(System.Windows.Forms.Form form) {
			// Both sizes are stored as decimal text, which GetLong and LoadSizes parse back with
			// Int32.TryParse.
			Props["width"]=form.Width.ToString();
			Props["height"]=form.Height.ToString();
			// Every call writes the whole file, so saving many columns one by one rewrites it once
			// per column.
			Save();
		}

		//-------------------------------------------------

		/// <summary>
		/// Load data grid column with from saved value. Act as overload of the System.Windows.Forms.Control.Load event
		/// </summary>
		/// <param name="column">Column for restoring look</param>
		public void LoadSizes(DataGridViewColumn column) {
			String sw;
			int wd;
			// Column widths share the form's property set, keyed by the column name plus ".width",
			// so two columns with the same Name overwrite each other.
			if(Props.TryGetValue(column.Name+".width",out sw) && Int32.TryParse(sw,out wd) && wd!=0)
				column.Width=wd;
		}
		//-------------------------------------------------

		/// <summary>
		/// Save data grid column with to use it next time. Act as overload of the System.Windows.Forms.Control.FormClosed event
		/// </summary>
		/// <param name="column">Column for saving look</param>
		public void SaveSizes(DataGridViewColumn column) {
			Props[column.Name+".width"]=column.Width.ToString();
			Save();
		}
	}

	//-------------------------------------------------

	public static class DOMINO8 {
		public static IDatabaseInfo Database {
			get {
				// Any failure in the lookup, including an unknown or empty database id, yields
				// null instead of an exception.
				try {
					return Workplace.GetDatabaseInfo(Startup.Param("database"));
				} catch {
					return null;
				}
			}
		}
		//-------------------------------------------------
		// Options

		public static void ResetOptions() {
			Option.ResetOptions();
		}

		//-------------------------------------------------

		public static void GrantOption(int option, bool granted) {
			Option.GrantOption(option,granted);
		}

		//-------------------------------------------------

		public static bool IsOptionGranted(int option) {
			return Option.IsOptionGranted(option);
		}

		//-------------------------------------------------
		//Nls

		public static void NLS_Initialize() {
			Nls.Initialize();
		}

		//-------------------------------------------------

		public static void NLS_Save() {
			Nls.Save();
		}

		//-------------------------------------------------

		public static UInt32 NLS_ChangeCounter {
		  get {
			  return Nls.System.ChangeCounter;
		  }
		}

		//-------------------------------------------------

		public static string Translate(string text) {
			return Nls.Translate(text);
		}

		//-------------------------------------------------

		public static string Translate(string text, int ctx) {
			return Nls.Translate(text,ctx);
		}

		//-------------------------------------------------

		public static void ChangeCurrentTranslateContext(int ctx) {
			Nls.ChangeCurrentCtx(ctx);
		}

		//-------------------------------------------------

		public static void NLS_Publicate() {
			Nls.System.Publicate();
		}

		//-------------------------------------------------

		public static void DictionaryEditor() {
			Nls.DictionaryEditor();
		}

		//-------------------------------------------------

		public static char OriginalUntranslatePrefix {
		  get {
			  return Nls.OriginalUntranslatePrefix;
		  }
		}

		//-------------------------------------------------

		public static char OriginalUntranslatePostfix {
			get {
				return Nls.OriginalUntranslatePostfix;
			}
		}

		//-------------------------------------------------

		public static int CountryIndex {
			get {
				return Nls.System.CountryIndex;
			}
		}

		//-------------------------------------------------

		public static String CountryName {
			get {
				return Nls.System.CountryName;
			}
		}


		/// <summary>
		/// Find bool value was database info defined. Is the info class, so need only access to database params
		/// </summary>
		public static bool IsDatabaseDefined {
			get {
				// Whitespace-only ids count as undefined, like null or empty ones.
				return !String.IsNullOrWhiteSpace(Startup.Param("database"));
			}
		}

		/// <summary>
		/// Current application database. Is the info class, so need only access to database params
		/// </summary>
		public static String DatabaseConnectionString {
			get {
				// Any failure yields an empty string, so callers can't tell a missing database
				// from a failed lookup.
				try {
					WorkplaceDatabaseInfo db=Workplace.GetDatabaseInfo(Startup.Param("database"));
					return Workplace.ConnectionString(db.Server);
				} catch {
					return String.Empty;
				}
			}
		}

		/// <summary>
		/// Current application database name. Is the info class, so need only access to database params
		/// </summary>
		public static String DatabaseName {
			get {
				try {
					IDatabaseInfo db=Workplace.GetDatabaseInfo(Startup.Param("database"));
					return db.Description;
				} catch {
					return String.Empty;
				}
			}
		}

		/// <summary>
		/// Current application database scheme (OWNER). Is the info class, so need only access to database params
		/// </summary>
		public static String DatabaseSchemeName {
			get {
				try {
					IDatabaseInfo db=Workplace.GetDatabaseInfo(Startup.Param("database"));
					return db.SchemeName;
				} catch {
					return String.Empty;
				}
			}
		}

		/// <summary>
		/// Current application database password. Is the info class, so need only access to database params
		/// </summary>
		public static String DatabasePassword {
			get {
				try {
					IDatabaseInfo db=Workplace.GetDatabaseInfo(Startup.Param("database"));
					return db.Password;
				} catch {
					return String.Empty;
				}
			}
		}

		/// <summary>
		/// Directory that was selected while installation.
		/// </summary>
		public static String SftDirectory {
			get {
				try {
					return Workplace.System.SftDirectory;
				} catch {
					return String.Empty;
				}
			}
		}

		/// <summary>
		/// Holds an empty string until it is assigned from outside.
		/// </summary>
		public static String HaspFileName = String.Empty;	
	}
}
