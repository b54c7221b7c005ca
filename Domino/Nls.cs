/*
 * Keeps translation dictionaries for UI text in one lazily created Nls instance. Each Entry is
 * keyed by the original text's name and holds a default DictionaryTranslations plus optional
 * per-context ones, each with a personal (operating) slot and a base slot. The private constructor
 * loads the translator's personal XML file, the access statistics and the base XML file for
 * Workplace.Lang. Translate looks entries up, stamps access times when statistics are on, and
 * rebuilds the text through TranslationToResult. Edits need a personal file and save at once, and
 * Publicate folds personal texts into the base file.
 */
namespace Domino
{
	using System;
	using System.IO;
	using System.Text;
	using System.Xml;
	using System.Collections.Generic;
	using Domino.Run;
	
	public partial class Nls {
		/// <summary>
		/// Context numbers key Entry.CtxTranslation and Entry.Statistic; UnknownContext stands for
		/// the entry's DefaultTranslation rather than a stored context.
		/// </summary>
		public static class Context {
			public const long UnknownContext=-1;		// Use only desired context
			public const long CommonFormContext=0;
			public const long TranslatorFormContext=10;	// Area where translator work

			/// <summary>
			/// Treats both the "no context" value and the common form context as common; every
			/// other value is a specific form context.
			/// </summary>
			public static bool IsCommonContext(long ctx) {
				return ctx==UnknownContext  || ctx==CommonFormContext;
			}
		}

		//-------------------------------------------------

		public class Entry {
			/// <summary>
			/// Pairs the translator's working text (OperatingTranslation, from the personal file)
			/// with the published text (BaseTranslation, from the base file).
			/// </summary>
			public class DictionaryTranslations {
				public String Translation {
				  get {
						// The personal text wins when it is non-empty; otherwise the base text,
						// which may be null.
						return String.IsNullOrEmpty(OperatingTranslation)?BaseTranslation:OperatingTranslation;
					}
				}

				//-------------------------------------------------

				public String GetDictionaryTranslation(DictionaryType type) {
					// PersonalDictionary selects the operating slot and any other value the base
					// slot, so SaveDictionary can write one file kind without knowing about slots.
					return type==DictionaryType.PersonalDictionary?OperatingTranslation:BaseTranslation;
				}

				//-------------------------------------------------

				public void SetDictionaryTranslation(DictionaryType type, String translation) {
					if(type==DictionaryType.PersonalDictionary)
						OperatingTranslation=translation;
					else
						BaseTranslation=translation;
				}

				//-------------------------------------------------

				public void LoadDictionaryTranslation(DictionaryType type, String translation) {
					// Only fills an empty (null) slot, so when a file repeats a name the first
					// value read is kept.
					if(type==DictionaryType.PersonalDictionary) {
						if(OperatingTranslation==null)
							OperatingTranslation=translation;
					} else {
						if(BaseTranslation==null)
							BaseTranslation=translation;
					}
				}

				//-------------------------------------------------

				public void Publicate() {
					// Moves a non-empty personal text into base and clears it, so after publishing
					// Translation returns the same text from the base slot.
					if(!String.IsNullOrEmpty(OperatingTranslation)) {
						BaseTranslation=OperatingTranslation;
						OperatingTranslation=null;
					}
				}

				//-------------------------------------------------

				public String OperatingTranslation=null;
				/// <summary>
				/// Both slots start null, which LoadDictionaryTranslation uses to tell "not loaded
				/// yet".
				/// </summary>
				public String BaseTranslation=null;
			}
			/// <summary>
			/// A shared entry with an empty name.
			/// </summary>
			public static Entry Empty {
				get {
					return empty;
				}
			}

			//-------------------------------------------------

			public String Name;
			/// <summary>
			/// Always present; context translations fall back to it, and Publicate and
			/// SaveDictionary skip an entry when it has no text.
			/// </summary>
			public DictionaryTranslations DefaultTranslation=new DictionaryTranslations();
			/// <summary>
			/// Created on demand by CreateDictionaryTranslations; null means the entry has no
			/// context-specific texts.
			/// </summary>
			public Dictionary<long,DictionaryTranslations> CtxTranslation=null;
		
			//-------------------------------------------------

			public Dictionary<long,DateTime> Statistic=null;

			/// <summary>
			/// Statistic stays null until SetStatistic is first called.
			/// </summary>
			public Entry(String name) {
				Name=name;
			}

			//-------------------------------------------------

			public bool Like(String name) {
				// Substring filter: a null or empty filter matches every entry.
				return String.IsNullOrEmpty(name) || Name.Contains(name);
			}

			//-------------------------------------------------

			public bool HasStatistic(long ctx) {
				// True only when an access time was recorded for exactly this context.
				return Statistic!=null && Statistic.ContainsKey(ctx);
			}

			//-------------------------------------------------

			public DateTime AccessTime(long ctx) {
				// DateTime.MinValue is the "never accessed" result, also left by a failed
				// TryGetValue.
				DateTime value=DateTime.MinValue;
				if(Statistic!=null) {
					// For UnknownContext, returns the latest time over all contexts; e.g. times in
					// contexts 0 and 10 give the later of the two.
					if(ctx==Context.UnknownContext) {
						foreach(DateTime d in Statistic.Values)
							if(d>value)
								value=d;
					} else {
						if(Statistic.TryGetValue(ctx,out value))
							return value;
					}
				}
				return value;
			}

			//-------------------------------------------------

			public bool HasTranslation() {
				// Looks only at the default translation, either slot.
				return !String.IsNullOrEmpty(DefaultTranslation.Translation);
			}

			//-------------------------------------------------

			public bool HasOperatingTranslation {
			  get {
				  // True when the default entry has unpublished personal text.
				  return !String.IsNullOrEmpty(DefaultTranslation.OperatingTranslation);
			  }
			}

			//-------------------------------------------------

			public void SetStatistic(long ctx, DateTime atime) {
				// Allocated lazily so entries that were never translated carry no dictionary.
				if(Statistic==null)
					Statistic=new Dictionary<long,DateTime>();
				Statistic[ctx]=atime;
			}

			//-------------------------------------------------

			public String GetTranslation(long ctx) {
				// Context text first, default text as fallback; e.g. with only a default base
				// "Open" and ctx 10 missing, the result is "Open".
				String value=null;
				if(ctx!=Context.UnknownContext && CtxTranslation!=null) {
					DictionaryTranslations translations;
					if(CtxTranslation.TryGetValue(ctx,out translations))
						value=translations.Translation;
				}
				if(String.IsNullOrEmpty(value))
					value=DefaultTranslation.Translation;
				return value;
			}

			//-------------------------------------------------

			public String GetTranslation(long ctx, DictionaryType type) {
				// Unlike the one-argument overload there is no fallback: a missing context gives
				// String.Empty, and UnknownContext returns the raw slot, which can be null.
				if(ctx==Context.UnknownContext)
					return DefaultTranslation.GetDictionaryTranslation(type);
				DictionaryTranslations translations;
				if(CtxTranslation!=null && CtxTranslation.TryGetValue(ctx,out translations))
					return translations.GetDictionaryTranslation(type);
				return String.Empty;
			}

			//-------------------------------------------------

			public DictionaryTranslations GetDictionaryTranslations(long ctx) {
				// Returns null when the context has no record, leaving creation to
				// CreateDictionaryTranslations.
				if(ctx==Context.UnknownContext)
					return DefaultTranslation;
				DictionaryTranslations translations;
				if(CtxTranslation!=null && CtxTranslation.TryGetValue(ctx,out translations))
					return translations;
				return null;
			}

			//-------------------------------------------------

			public DictionaryTranslations CreateDictionaryTranslations(long ctx) {
				// Get-or-create; UnknownContext maps to the default record, so callers never get
				// null.
				if(ctx==Context.UnknownContext)
					return DefaultTranslation;
				if(CtxTranslation==null) CtxTranslation=new Dictionary<long, DictionaryTranslations>();
				DictionaryTranslations translations;
				if(CtxTranslation.TryGetValue(ctx,out translations)) return translations;
				translations=new DictionaryTranslations();
				CtxTranslation.Add(ctx,translations);
				return translations;
			}

			//-------------------------------------------------

			public bool DeleteOperatingTranslation(long ctx) {
				// Refused without a personal file, because there would be nowhere to save the
				// change.
				if(!OperatingMode)
					return false;
				// UnknownContext clears the personal text of the default record and of every
				// context record.
				if(ctx==Context.UnknownContext) {
					DefaultTranslation.OperatingTranslation=null;
					if(CtxTranslation!=null) {
						foreach(DictionaryTranslations d in CtxTranslation.Values)
							d.OperatingTranslation=null;
					}
				} else {
					DictionaryTranslations translations;
					if(CtxTranslation!=null && CtxTranslation.TryGetValue(ctx,out translations))
						translations.OperatingTranslation=null;
				}
				// System here is the static Nls.System property, the shared instance; FixChange
				// saves the personal dictionary immediately.
				System.FixChange();
				return true;
			}

			//-------------------------------------------------

			public bool ChangeOperatingTranslation(long ctx, String translation) {
				// A blank translation is treated as a request to delete the personal text.
				if(String.IsNullOrWhiteSpace(translation))
					return DeleteOperatingTranslation(ctx);
				if(!OperatingMode)
					return false;			// Can't in non-operrating mode, translation viewer form
				if(ctx==Context.UnknownContext) {
					DefaultTranslation.OperatingTranslation=translation;
				} else {
					// A context edit also seeds the default personal text when it is empty; e.g.
					// first setting "Save" for ctx 10 writes it to both ctx 10 and the default.
					if(String.IsNullOrEmpty(DefaultTranslation.OperatingTranslation))
						DefaultTranslation.OperatingTranslation=translation;
					CreateDictionaryTranslations(ctx).OperatingTranslation=translation;
				}
				System.FixChange();
				return true;
			}

			//-------------------------------------------------

			public bool HasContextTranslations(long ctx) {
				// Only real contexts count; the default record is not a context translation.
				if(ctx==Context.UnknownContext)
					return false;
				if(CtxTranslation==null)
					return false;
				DictionaryTranslations translations;
				if(!CtxTranslation.TryGetValue(ctx,out translations))
					return false;
				return !String.IsNullOrEmpty(translations.Translation);
			}
			//-------------------------------------------------

			private static Entry empty=new Entry("");
		}

		//-------------------------------------------------

		public enum DictionaryType {
			/// <summary>
			/// Selects which slot of DictionaryTranslations a load or save works on.
			/// </summary>
			PersonalDictionary,
			BaseDictionary
		}

		//-------------------------------------------------

		public static class Word {
			/// <summary>
			/// XML names shared by the dictionary and statistics files.
			/// </summary>
			public const String ContextElement="ctx";
			public const String EntryElement="p";
			public const String NameAttribute="n";
			public const String AccessTimeAttribute="a";
			public const String ValueAttribute="v";
		}


		//= constants ======================================

		public const char OriginalUntranslatePrefix='\u00A0';
		/// <summary>
		/// Same character as the prefix: a non-breaking space.
		/// </summary>
		public const char OriginalUntranslatePostfix='\u00A0';
		public const char QueryUntranslatePrefix='{';
		public const char QueryUntranslatePostfix='}';

		//-------------------------------------------------

		public static string UntranslatedString(string name) {
			// Wraps a name in the non-breaking-space markers.
			return OriginalUntranslatePrefix+name+OriginalUntranslatePostfix;
		}

		//-------------------------------------------------

		public static void DictionaryEditor() {
			// Opens the editor form only when a shared instance exists and holds at least one
			// entry.
			if(GLOBAL==null)
				return;
			if(GLOBAL.Entries.Count==0)
				return;
			NlsForm nlsForm=new NlsForm();
			nlsForm.ShowDialog();
		}

	//===========================================================
		private static Nls GLOBAL=null;

		//-------------------------------------------------

		private int country_index=26738715;

		//-------------------------------------------------

		public String StatisticFileName=null;
		/// <summary>
		/// Path to the translator's personal file; non-empty only when Workplace.Translator is set,
		/// and it switches on OperatingMode.
		/// </summary>
		public String OperatingFileName=null;
		/// <summary>
		/// Target of Publicate.
		/// </summary>
		public String BaseFileName=null;
		/// <summary>
		/// Key is the text name passed to CreateEntry.
		/// </summary>
		public Dictionary<String,Entry> Entries=new Dictionary<String,Entry>();
		public String Lang=String.Empty;					// Workplace.Lang
		public String Translator=String.Empty;              // Workplace.Translator
		/// <summary>
		/// Workplace.DIRECTORY.DICTIONARIES combined with Lang.
		/// </summary>
		public String DictionaryRoot=String.Empty;
		public String LastError=String.Empty;
		/// <summary>
		/// Stamped on each edit by FixChange.
		/// </summary>
		public DateTime ChangeTime=DateTime.MinValue;
		/// <summary>
		/// Incremented once per edit, so readers can detect changes by comparing values.
		/// </summary>
		public UInt32 ChangeCounter=0;
		/// <summary>
		/// Minimum spacing that FixChangeStatistic keeps between statistics writes.
		/// </summary>
		private TimeSpan ChangePeriod=TimeSpan.FromSeconds(10);
		private DateTime StatisticChangeTime=DateTime.MinValue;
		/// <summary>
		/// Set by ChangeCurrentCtx.
		/// </summary>
		public long CurrentCtx=Context.CommonFormContext;

		//-------------------------------------------------

		private static bool OperatingMode {
			get {
				// Edits are allowed only when a personal dictionary path was set up by the
				// constructor.
				return GLOBAL!=null && GLOBAL.OperatingFileName!=null && GLOBAL.OperatingFileName.Length!=0;
			}
		}

		/// <summary>
		/// Creates the shared instance once; later calls do nothing.
		/// </summary>
		public static void Initialize() {
			if(GLOBAL==null) 
				GLOBAL=new Nls();
		}

		/// <summary>
		/// Also creates the instance on first access, so any code touching Nls.System, including
		/// ChangeCurrentCtx, loads the dictionaries as a side effect.
		/// </summary>
		public static Nls System {
			get {
				if(GLOBAL==null)
					GLOBAL=new Nls();
				return GLOBAL;
			}
		}

		/// <summary>
		/// Maps the stored index to one of three codes, with "ru" for any other value; the field's
		/// initial value is the one that maps to "ru".
		/// </summary>
		public string CountryName {
			get {
				switch(country_index) {
				case 26738715:
					return "ru";
				case 26738706:
					return "kz";
				case 28573698:
					return "am";
				}
				return "ru";
			}
			// Case-insensitive; blank or unknown codes leave the index unchanged.
			set {
				if(String.IsNullOrWhiteSpace(value))
					return;
				switch(value.ToLower()) {
				case "ru":
					country_index=26738715;
					break;
				case "kz":
					country_index=26738706;
					break;
				case "am":
					country_index=28573698;
					break;
				}
			}
		}

		//-------------------------------------------------

		public int CountryIndex {
			get {
				return country_index;
			}
		}

		//-------------------------------------------------

		private Nls() {
			// Any failure is logged and leaves the instance with whatever was loaded so far.
			try {
				Lang=Workplace.Lang;
				Translator=Workplace.Translator;
				CountryName=Workplace.Country;
				// Without a language nothing is loaded and file names stay null, so Translate
				// returns originals and edits are refused.
				if(String.IsNullOrWhiteSpace(Lang)) 
					return;
				// Registers one startup option with Option.System, and a second one below once a
				// translator is set.
				Option.System.AddStartupOption(58327062);
				DictionaryRoot=Path.Combine(Workplace.DIRECTORY.DICTIONARIES,Lang);
				if(!String.IsNullOrWhiteSpace(Translator)) {
					// Personal file name pattern: <Translator>.personal.<Lang>.xml under
					// DictionaryRoot.
					OperatingFileName=Path.Combine(DictionaryRoot,Translator+".personal."+Lang+".xml");
					LoadDictionary(DictionaryType.PersonalDictionary,OperatingFileName);
					// Statistics are kept only for translators, in the HOME directory.
					StatisticFileName=Path.Combine(Workplace.DIRECTORY.HOME,"nls_statistic.xml");
					LoadStatistic();
					Option.System.AddStartupOption(58327063);
				}
				// The base file is loaded last; personal and base values go to separate slots, so
				// order does not overwrite anything.
				BaseFileName=Path.Combine(DictionaryRoot,"base."+Lang+".xml");
				LoadDictionary(DictionaryType.BaseDictionary,BaseFileName);
			} catch(Exception ex) {
				Workplace.Log.Show("nls : {0}",ex);
			}
		}

		//-------------------------------------------------

		public static void Save() {
			// Writes statistics and the personal file; the base file changes only through
			// Publicate.
			if(GLOBAL==null)
				return;
			GLOBAL.SaveStatistic();
			GLOBAL.SaveDictionary(DictionaryType.PersonalDictionary,GLOBAL.OperatingFileName);
		}

		//-------------------------------------------------

		public static String Error {
			get {
				return GLOBAL==null?String.Empty:GLOBAL.LastError;
			}
		}

		//-------------------------------------------------

		private void FixChange() { // other storage types
			// Saves the whole personal dictionary on every single edit.
			ChangeTime=DateTime.Now;
			ChangeCounter++;
			Save();
		}

		//-------------------------------------------------

		private void FixChangeStatistic() { // other storage types
			// Skips the write when the last statistics save was within ChangePeriod.
			if(DateTime.Now>StatisticChangeTime+ChangePeriod)
				SaveStatistic();
		}

		//-------------------------------------------------

		private Entry FindEntry(String name) {
			// Returns null instead of throwing when the name is unknown.
			Entry value;
			if(Entries.TryGetValue(name,out value))
				return value;
			return null;
		}

		//-------------------------------------------------

		public Entry CreateEntry(String name) {
			// Get-or-create by name; a new entry starts with empty slots.
			Entry value=FindEntry(name);
			if(value!=null)
				return value;
			value=new Entry(name);
			Entries[name]=value;
			return value;
		}

		//-------------------------------------------------

		public void Publicate() {
			// Without a base file name, publishing is skipped.
			if(String.IsNullOrEmpty(BaseFileName))
				return;
			try {
				// Writes every entry's effective translation into a new file that replaces the base
				// file once it is whole; then personal texts move into base in memory.
				List<Entry.DictionaryTranslations> published=new List<Entry.DictionaryTranslations>();
				// Writing to a temporary file first means an error leaves the old base file and
				// all in-memory slots untouched.
				String temp=BaseFileName+".tmp";
				string translation;                                                     // Проверка строки
				XmlWriterSettings settings=new XmlWriterSettings();
				settings.Indent=true;
				// Creates the dictionary directory if it is not there yet.
				Directory.CreateDirectory(Path.GetDirectoryName(BaseFileName));
				using(XmlWriter w=XmlWriter.Create(temp,settings)) {
					w.WriteStartElement("dictionary");
					foreach(Entry entry in Entries.Values) {
						translation= entry.DefaultTranslation.Translation;                  // Вычитка перевода строки
						if(String.IsNullOrEmpty(translation))                               // Если перевод пустой
							continue;                                                       // - то пропустить
						w.WriteStartElement("p");                                           // Если перевод есть
						w.WriteAttributeString("n",entry.Name);                             // Записать имя строки
						w.WriteAttributeString("v",translation);                            // Записать перевод строки
						if(entry.CtxTranslation!=null) {                                    // В случае если есть контекстные переводы
							foreach(KeyValuePair<long,Entry.DictionaryTranslations> p in entry.CtxTranslation) {     // для всех переводов
								translation=p.Value.Translation;                            // перевод первого контекста
								if(!String.IsNullOrEmpty(translation)) {                    // если контекстный перевод есть
									w.WriteStartElement("ctx");                             // записать контекст
									w.WriteAttributeString("n",p.Key.ToString());           // запись имени контекста
									w.WriteAttributeString("v",translation);                // запись значения контекста
									w.WriteEndElement(); // ctx                              // закрытие контекста
								}
								// The file gets the personal value; memory moves it to base once the
								// whole file is written.
								published.Add(p.Value);                                       // помещение рабочих переводов в базовые
							}                                                               // повтор до нэ и эн очередь
						}
						w.WriteEndElement(); // p                                            // закрытие записи
						// Records are collected here and published only after the file has been
						// copied into place.
						published.Add(entry.DefaultTranslation);
					}
					w.WriteEndElement(); // dictionary
					w.Close();
				}
				// Overwrites the base file, then removes the temporary copy.
				File.Copy(temp,BaseFileName,true);
				File.Delete(temp);
				// Clears personal slots in memory, so a following Save writes a personal file
				// without the published texts.
				foreach(Entry.DictionaryTranslations t in published)
					t.Publicate();
			} catch(Exception ex) {
				// The failure is kept for the static Error property and written to the log.
				LastError=ex.Message;
				Workplace.Log.WriteLine("publish {0} ... {1}",BaseFileName,ex.Message);
			}
		}

		//-------------------------------------------------

		public void SaveDictionary(DictionaryType type, String filename) {
			// A null or empty name, as with OperatingFileName when no translator is set, means
			// nothing is written.
			if(String.IsNullOrEmpty(filename))
				return;
			try {
				String	translation;		// Проверка строки
				XmlWriterSettings settings=new XmlWriterSettings();
				settings.Indent=true;
				Directory.CreateDirectory(Path.GetDirectoryName(filename));
				using(XmlWriter w=XmlWriter.Create(filename,settings)) {
					w.WriteStartElement("dictionary");
					foreach(Entry entry in Entries.Values) {
						// Writes only the chosen slot; an entry whose default slot is empty is
						// skipped together with its context texts.
						translation=entry.DefaultTranslation.GetDictionaryTranslation(type);
						if(String.IsNullOrEmpty(translation))
							continue;
						w.WriteStartElement("p");
						w.WriteAttributeString("n",entry.Name);
						w.WriteAttributeString("v",translation);
						if(entry.CtxTranslation!=null) {
							foreach(KeyValuePair<long,Entry.DictionaryTranslations> p in entry.CtxTranslation) {
								translation=p.Value.GetDictionaryTranslation(type);
								if(!String.IsNullOrEmpty(translation)) {
									w.WriteStartElement("ctx");
									w.WriteAttributeString("n",p.Key.ToString());
									w.WriteAttributeString("v",p.Value.GetDictionaryTranslation(type));
									w.WriteEndElement(); // ctx
								}
							}
						}
						w.WriteEndElement(); // p
					}
					w.WriteEndElement(); // dictionary
					w.Close();
				}
			} catch(Exception ex) {
				Workplace.Log.Show("Ошибка при сохранении словаря {0} : {1} ",filename,ex.Message);
			}
		}
		//-------------------------------------------------

		private void LoadDictionary(DictionaryType type, String filename) {
			try {
				// A missing or unreadable file ends in the empty catch, leaving entries loaded so
				// far.
				using(XmlReader xml=XmlReader.Create(filename)) {
					Entry entry= null;
					String n, v;
					long s;
					while(xml.Read()) {
						if(xml.IsStartElement(Word.EntryElement)) {
							n=xml.GetAttribute(Word.NameAttribute);
							v=xml.GetAttribute(Word.ValueAttribute);
							// A p element missing a name or a value resets entry so its ctx
							// children are ignored.
							if(String.IsNullOrEmpty(n) || String.IsNullOrEmpty(v)) {
								entry=null;
								continue;
							}
							entry=CreateEntry(n);
							entry.DefaultTranslation.LoadDictionaryTranslation(type,v);
						} else if (xml.IsStartElement(Word.ContextElement) && entry!=null && long.TryParse(xml.GetAttribute(Word.NameAttribute),out s)) {
							v=xml.GetAttribute(Word.ValueAttribute);
							if(!String.IsNullOrEmpty(v))
								entry.CreateDictionaryTranslations(s).LoadDictionaryTranslation(type,v);
						}
					}
					xml.Close();
				}
			} catch {
			}
		}
		//-------------------------------------------------

		private void LoadStatistic() {
			// Nothing to load when the instance was built without a translator.
			if(String.IsNullOrEmpty(StatisticFileName))
				return;
			try {
				using(XmlReader xml=XmlReader.Create(StatisticFileName)) {
					Entry e= null;
					while(xml.Read()) {
						if(xml.IsStartElement(Word.EntryElement)) {
							// Each p creates or reuses the entry, so statistics can add entries
							// that have no translation yet.
							e=CreateEntry(xml.GetAttribute(Word.NameAttribute));
						} else if (xml.IsStartElement("s") && e!=null) {
							long context;
							DateTime timestamp;
							// Each s element gives a context number in n and an access time in a;
							// unparsable pairs are dropped.
							if(long.TryParse(xml.GetAttribute(Word.NameAttribute),out context) 
								&& DateTime.TryParse(xml.GetAttribute(Word.AccessTimeAttribute),out timestamp)) {
								e.SetStatistic(context,timestamp);
							}
						}
					}
					xml.Close();
				}
			} catch {
			}
		}

		//-------------------------------------------------

		private void SaveStatistic() {
			// Does nothing without a statistics file.
			if(String.IsNullOrEmpty(StatisticFileName))
				return;
			try {
				XmlWriterSettings settings=new XmlWriterSettings();
				settings.Indent=true;
				using(XmlWriter w=XmlWriter.Create(StatisticFileName, settings)) {
					w.WriteStartElement("dictionary");
					// Only entries with recorded accesses are written; DateTime.ToString uses the
					// current culture, the same one DateTime.TryParse reads back with.
					foreach(Entry e in GLOBAL.Entries.Values ) {
						if(e.Statistic!=null) {
							w.WriteStartElement(Word.EntryElement);
							w.WriteAttributeString(Word.NameAttribute,e.Name);
							foreach(KeyValuePair<long, DateTime> p in e.Statistic) {
								w.WriteStartElement("s");
								w.WriteAttributeString(Word.NameAttribute,p.Key.ToString());
								w.WriteAttributeString(Word.AccessTimeAttribute,p.Value.ToString());
								w.WriteEndElement();
							} // statistic
							w.WriteEndElement();
						}
					}
					w.WriteEndElement();
					w.Close();
				}
			} catch {
			}
		}
		//-------------------------------------------------

		public void ClearStatistic() {
			// Clears in-memory times, then replaces the file with an empty dictionary root.
			if(String.IsNullOrEmpty(StatisticFileName))
				return;
			try {
				foreach(Entry v in Entries.Values)
					v.Statistic=null;
				XmlWriter w=XmlWriter.Create(StatisticFileName); // Создать новый вариант статистики
				w.WriteStartElement("dictionary");
				w.WriteEndElement();
				w.Close();
			} catch {
			}
		}

		//-------------------------------------------------

		public static void ChangeCurrentCtx(long ctx) {
			// Goes through System, so it creates the shared instance if needed.
			System.CurrentCtx=ctx;
		}

		//-------------------------------------------------

		public static String Translate(String original) {
			// Before Initialize or System creates the instance, text passes through
			// OriginalToOriginal.
			if(GLOBAL==null)
				return OriginalToOriginal(original);
			// Looks up under CommonFormContext.
			return Translate(original,Context.CommonFormContext);
		}

		//-------------------------------------------------

		public static String Translate(String original, long ctx) {
			if(GLOBAL==null)
				return OriginalToOriginal(original);
			StringBuilder Prefix;
			StringBuilder Postfix;
			List<String> Names;
			// Splits out the lookup name plus the Prefix, Postfix and Names that
			// TranslationToResult puts back.
			String name = OriginalToName(original,out Prefix, out Postfix,out Names);
			if(String.IsNullOrEmpty(name))
				return OriginalToOriginal(original);
			Entry entry;
			// Without statistics, unknown names are not added; with statistics, every looked-up
			// name gets an entry and an access time for ctx.
			if(String.IsNullOrEmpty(GLOBAL.StatisticFileName)) {
				entry=GLOBAL.FindEntry(name);
				if(entry==null)
					return OriginalToOriginal(original);
			} else {
				entry=GLOBAL.CreateEntry(name);
				entry.SetStatistic(ctx,DateTime.Now);
			}
			// An entry with no text in either slot falls back to the original.
			String translation = entry.GetTranslation(ctx);
			if(String.IsNullOrEmpty(translation))
				return OriginalToOriginal(original);
			return TranslationToResult(translation,Prefix,Postfix,Names);
		}

		/// <summary>
		/// Copies Prefix, then Translation with escapes and {n} placeholders expanded, then
		/// Postfix; e.g. "Found {0}" with Names ["3"] and empty prefix and postfix gives "Found 3".
		/// </summary>
		public static unsafe String TranslationToResult(String Translation, StringBuilder Prefix, StringBuilder Postfix, List<String> Names) {
			bool Empty=(Names.Count==0);
			int End=Translation.Length;
			// Sizing pass: translation length plus 100 spare chars, the length of each {n} name
			// found, prefix and postfix, plus one for the terminator.
			int Size=End+100;
			for(int k=0;k+2<End;k++) {
				// Placeholders are one digit, so only {0} to {9} are recognised.
				if(Translation[k]=='{' && Translation[k+1]>='0' && Translation[k+1]<='9' && Translation[k+2]=='}') {
					int n=Translation[k+1]-'0';
					if(n<Names.Count && Names[n]!=null)
						Size+=Names[n].Length;
				}
			}
			Size+=Postfix.Length;
			Size+=Prefix.Length;
			char[] Buff=new char[Size+1];
			int Index;
			int Length;
			char c;
			// Pins the buffer and the translation so they can be walked with raw pointers.
			fixed (char* work=Buff,translation=Translation) {
				char* dst=work;
				for(int i=0;i<Prefix.Length;i++)
					*dst++=Prefix[i];
				int i0=0;
				int i1=i0+End;
				while(i0!=i1) {
					c=translation[i0];
					switch(c) {
					// Backslash escapes: \n and \t become newline and tab, any other char is
					// copied as itself; a trailing lone backslash is dropped.
					case '\\':
						if(i0+1!=End) {
							c=translation[i0+1];
							switch(c) {
							case 'n':
								*dst++='\n';
								break;
							case 't':
								*dst++='\t';
								break;
							default:
								*dst++=c;
								break;
							}
							i0++;
						}
						break;
					case '{':
						// With no Names, braces are copied verbatim, so "{0}" stays as written.
						if(Empty) {
							*dst++=c;
							break;
						}
						if(i0+2<End && translation[i0+1]>='0' && translation[i0+1]<='9' && translation[i0+2]=='}') {
							Index=translation[i0+1]-'0';
							if(Index<Names.Count) {
								String s=Names[Index];
								for(int j=0;j<s.Length;j++)
									*dst++=s[j];
								// Skips the digit and closing brace; the i0++ below passes the
								// opening brace.
								i0+=2;
							} else {
								*dst++=c;
								break;
							}
						}
						break;
					default:
						*dst++=c;
						break;
					}
					i0++;
				}
				for(int i=0;i<Postfix.Length;i++)
					*dst++=Postfix[i];
				*dst='\0';
				// Pointer distance gives the written length, not counting the terminator.
				Length=(int)(dst-work);
			}
			return new String(Buff,0,Length);
		}

		//-------------------------------------------------
	}

}
