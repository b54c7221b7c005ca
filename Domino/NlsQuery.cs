/*
 * Filters the entries of the system Nls table by three user-chosen conditions: context,
 * translation state and last access time. The constructor restores all three from the "nls_query"
 * config object, and every index setter writes all three back. SelectEntries keeps entries that
 * pass all three checks and sorts them by name. The access check compares against a cutoff time
 * computed in CalculateAccessTime, which runs only in the constructor and when the access
 * condition changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Domino
{
  public class NlsQuery
  {
    Nls nls = Nls.System;
    CfgObject config = CfgObject.Create("nls_query");

    long QueryContext = Nls.Context.UnknownContext; // query context Unknown = -1/Undefined = 0

    // ---- context ----
    long[] ContextConditionValues = { Nls.Context.UnknownContext, Nls.Context.TranslatorFormContext, Nls.Context.CommonFormContext }; // Unknown = -1, Undefined = 0
    /// <summary>
    /// Index 3 ("last form") has no slot in ContextConditionValues; it maps to nls.CurrentCtx
    /// instead.
    /// </summary>
    int ContextConditionIndexCurrentForm = 3;
    static string Translate(string name)
    {
      return Nls.Translate(name, Nls.Context.TranslatorFormContext);
    }
    string[] ContextConditionName = { "Не важно", "Переводчик", "Общий контекст", "Последняя форма" };
    /// <summary>
    /// public access to QueryContext
    /// </summary>
    public long Context { get { return QueryContext; } }
    /// <summary>
    /// Limits both the names offered and the indexes accepted when loading.
    /// </summary>
    public int ContextConditionCount = 0; // = ContextConditionName.Length, less one if context equals 0
    /// <summary>
    /// index for ContextConditionValues and ContextConditionName
    /// </summary>
    int _ContextConditionIndex = 0;
    public NlsQuery()
    {
      TranslateCondition = (TranslateConditionType)config.GetLong("TranslateCondition");
      AccessCondition = (AccessConditionType)config.GetLong("AccessCondition");
      LoadContextConditionIndex();
      CalculateAccessTime();
    }
    void LoadContextConditionIndex()
    {
      ContextConditionCount = ContextConditionName.Length;
      // When the current form is already the common context, the "last form" choice would repeat
      // "common context", so the count drops from 4 to 3. A stored index of 3 then falls outside
      // the range and is reset to 0.
      if (nls.CurrentCtx == Nls.Context.CommonFormContext) { --ContextConditionCount; }
      _ContextConditionIndex = config.GetLong("ContextCondition");
      // Resetting through the property also recomputes QueryContext and saves the config.
      if (_ContextConditionIndex < 0 || _ContextConditionIndex >= ContextConditionCount) { ContextConditionIndex = 0; }
      if (_ContextConditionIndex == ContextConditionIndexCurrentForm) { QueryContext = nls.CurrentCtx; } else { QueryContext = ContextConditionValues[_ContextConditionIndex]; }
    }
    public int ContextConditionIndex
    {
      get { return _ContextConditionIndex; }
      set
      {
        _ContextConditionIndex = value;
        // The value is not range-checked here. 3 selects the current form's context, and 0 to 2
        // index ContextConditionValues.
        if (_ContextConditionIndex == ContextConditionIndexCurrentForm) { QueryContext = nls.CurrentCtx; } else { QueryContext = ContextConditionValues[_ContextConditionIndex]; }
        Save();
      }
    }
    public string[] ContextConditionTranslatedNames
    {
      get
      {
        var list = new List<string>();
        for (int i = 0; i < ContextConditionCount; ++i)
        {
          list.Add(Translate(ContextConditionName[i]));
        }
        return list.ToArray();
      }
    }
    bool ContextConditionIsTrue(Nls.Entry e)
    {
      // An unknown context matches every entry. Otherwise an entry passes if it has statistics or
      // translations recorded for that context.
      if (QueryContext == Nls.Context.UnknownContext) { return true; } // QueryContext == -1 is default 'not define'
      return e.HasStatistic(QueryContext) || e.HasContextTranslations(QueryContext);
    }
    // ---- translate condition ----

    public enum TranslateConditionType
    {
      None,       // "не важно"
      NoTranslated, // "Не переведенные"
      Translated, // "Переведенные"
    };
    public int TranslateConditionIndex { get { return (int)TranslateCondition; } set { TranslateCondition = (TranslateConditionType)value; Save(); } }
    public static string[] TranslateConditionNames = { "Не важно", "Не переведенные", "Переведенные" };

    public TranslateConditionType TranslateCondition = TranslateConditionType.None;

    /// <summary>
    /// None and any unlisted value accept every entry.
    /// </summary>
    bool TranslateConditionIsTrue(Nls.Entry e)
    {
      switch (TranslateCondition)
      {
        case TranslateConditionType.NoTranslated:
          return !e.HasTranslation();

        case TranslateConditionType.Translated:
          return e.HasTranslation();
      }
      return true;
    }
    // ---- accessed condition ----
    public enum AccessConditionType
    {
      None,       // "не важно"
      JustNowUsed,
      RecentlyUsed,
      TodayUsed,
      EverUsed,
    };

    public static string[] AccessConditionNames = { "Не важно", "Только что", "Недавно", "Сегодня", "Когда либо" };
    public int AccessConditionIndex { get { return (int)AccessCondition; } set { AccessCondition = (AccessConditionType)value; CalculateAccessTime(); Save(); } }
    public AccessConditionType AccessCondition = AccessConditionType.None;
    DateTime AccessConditionTime = DateTime.MinValue;
    /// <summary>
    /// The cutoff is fixed at the moment the condition is chosen, not at query time. For example,
    /// choosing RecentlyUsed at 12:00 gives a cutoff of 11:50, and later queries keep using 11:50.
    /// EverUsed and None leave it at MinValue.
    /// </summary>
    void CalculateAccessTime()
    {
      var now = DateTime.Now;
      AccessConditionTime = DateTime.MinValue;

      switch (AccessCondition)
      {
        case AccessConditionType.JustNowUsed:
          AccessConditionTime = now - TimeSpan.FromMinutes(1); // использовано 1 минуту назад
          break;

        case AccessConditionType.RecentlyUsed:
          AccessConditionTime = now - TimeSpan.FromMinutes(10); // использовано 10 минут назад
          break;

        case AccessConditionType.TodayUsed:
          AccessConditionTime = now.Date; // использовано не раньше "сегодня в 0 часов"
          break;
      }
    }
    bool AccessConditionIsTrue(Nls.Entry e)
    {
      if (AccessCondition == AccessConditionType.None) { return true; }
      // Access time is read for the query context, so the access and context conditions combine.
      var time = e.AccessTime(QueryContext);
      switch (AccessCondition)
      {
        case AccessConditionType.JustNowUsed:
          return time > AccessConditionTime;
        case AccessConditionType.RecentlyUsed:
          return time > AccessConditionTime;
        case AccessConditionType.TodayUsed:
          return time > AccessConditionTime;
        case AccessConditionType.EverUsed:
          // Any recorded access later than MinValue counts as used.
          return time > DateTime.MinValue;
      }
      return true;
    }

    /// <summary>
    /// Writes all three conditions together, so changing one index also persists the current values
    /// of the others.
    /// </summary>
    void Save()
    {
      config.SetLong("AccessCondition", (int)AccessCondition);
      config.SetLong("ContextCondition", ContextConditionIndex);
      config.SetLong("TranslateCondition", (int)TranslateCondition);
      config.Save();
    }

    public List<Nls.Entry> SelectEntries()
    {
      // All three conditions must hold, and the result is ordered by Name.
      var ret = nls.Entries.Values.Where(e => ContextConditionIsTrue(e) && TranslateConditionIsTrue(e) && AccessConditionIsTrue(e)).OrderBy(e => e.Name).ToList();
      if (ret.Count == 0)
      {
        // When nothing matches, a single entry with an empty name is returned, so callers always
        // get at least one element.
        ret.Add(new Nls.Entry(""));
      }
      return ret;
    }
  }
}
