using System;
using System.IO;
using System.Xml;
using Domino.Run;

namespace Domino {
	/// <summary>
	/// An object kept in one XML file: the file is read when the object is made, each element
	/// under the root going to ReadElement, and Save writes the root with WriteContent.
	/// </summary>
	public abstract class XmlFile {
		private readonly String Folder;
		private readonly String FileName;
		private readonly String RootName;

		//-------------------------------------------------

		protected XmlFile(String folder, String fileName, String rootName) {
			Folder=folder;
			FileName=fileName;
			RootName=rootName;
			Load();
		}

		//-------------------------------------------------

		public String FullName {
			get {
				return Path.Combine(Folder,FileName);
			}
		}

		//-------------------------------------------------

		protected abstract void ReadElement(XmlReader r, String name);

		//-------------------------------------------------

		protected abstract void WriteContent(XmlWriter w);

		//-------------------------------------------------

		private void Load() {
			if(!File.Exists(FullName))
				return;
			try {
				using(FileStream f=File.OpenRead(FullName))
				using(XmlReader r=XmlReader.Create(f)) {
					while(r.Read()) {
						if(r.NodeType==XmlNodeType.Element && r.Depth>0)
							ReadElement(r,r.Name);
					}
				}
			} catch(Exception ex) {
				Workplace.Log.WriteLine("load {0} ... {1}",FullName,ex.Message);
			}
		}

		//-------------------------------------------------

		public void Save() {
			Directory.CreateDirectory(Folder);
			XmlWriterSettings settings=new XmlWriterSettings();
			settings.Indent=true;
			using(XmlWriter w=XmlWriter.Create(FullName,settings)) {
				w.WriteStartElement(RootName);
				WriteContent(w);
				w.WriteEndElement();
			}
		}
	}
}
