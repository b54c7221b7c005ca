using System;
using System.Linq;
using System.Collections.Generic;
using Domino.Run;

namespace Domino
{
  public class Option
  {
    public static Option System
    {
      get
      {
        if (GLOBAL == null) { GLOBAL = new Option(); }
        return GLOBAL;
      }
    }
    private static Option GLOBAL = null;

    private Option()
    {
      try
      {
        // If the "options" argument is absent, Split on null throws and the empty catch ends the
        // loop. Valid options parsed before a failure stay added.
        var optionsArg = Startup.Param("options");
        string[] options = optionsArg.Split(new char[] { ',' });
        foreach (var optionStr in options)
        {
          if (!AddStartupOption(optionStr))
          {
            Workplace.Log.WriteLine("bad command line option \"{0}\"", optionStr);
          }
        }
      }
      catch
      {
      }
      // This option is always granted, whatever the command line holds.
      AddStartupOption(58327056);
    }
    /// <summary>
    /// Доступные пользователю в текущем сеансе работы опции
    /// </summary>
    public HashSet<int> Options = new HashSet<int>();
    /// <summary>
    /// Опции, заданные параметрами запуска. (В дальнейшем параметры можно изменить)
    /// </summary>
    public HashSet<int> StartupOptions = new HashSet<int>();

    public static bool IsOptionGranted(int option) { return System.Options.Contains(option); }
    public static void GrantOption(int option, bool granted)
    {
      var options = System.Options;
      if (granted) { options.Add(option); } else { options.Remove(option); }
    }
    public static void ResetOptions()
    {
      // The session gets a copy of the startup options, so later GrantOption calls leave
      // StartupOptions as they are.
      System.Options = new HashSet<int>(System.StartupOptions);
    }
    bool AddStartupOption(string option) { int index; if (Uid.TryParseIndex(option, out index)) { AddStartupOption(index); return true; } else { return false; } }
    public void AddStartupOption(int option) { StartupOptions.Add(option); Options.Add(option); }

  }
}
