/*
 * Parses a string of bracketed "NAME -> value" pairs separated by "] - [" into a Hashtable that
 * Properties exposes. Names are upper-cased and stripped of spaces and brackets, and values are
 * trimmed and stripped of brackets. If the input is null or only spaces, Properties stays null.
 */
using System;
using System.Collections;

namespace UpdatePackage
{
  class AppProductVersionProperties
  {
    #region Внутренние переменные
    private Hashtable properties;

    private readonly string[]
      separatorBetweenProperties = new string[]{"] - ["}, 
      separatorBetweenPropertyAndValue = new string[]{" -> "};
    #endregion

    public AppProductVersionProperties(string AppProductVersion)
    {
      set(AppProductVersion);
    }

    public Hashtable Properties
    {
      get { return properties; }
    }

    private void set(string AppProductVersion)
    {
      if (string.IsNullOrEmpty(AppProductVersion))
        return;

      if (string.IsNullOrEmpty(AppProductVersion.Replace(" ", "")))
        return;

      // For example, "[Version -> 1.2] - [Build -> 7]" splits into "[Version -> 1.2" and "Build ->
      // 7]", which end up as VERSION = "1.2" and BUILD = "7".
      string[] propertyAndValues = AppProductVersion.Split(separatorBetweenProperties, StringSplitOptions.RemoveEmptyEntries);

      if (propertyAndValues.Length == 0)
        return;

      properties = new Hashtable();

      foreach (string s in propertyAndValues)
      {
        if (string.IsNullOrEmpty(s))
          continue;

        if (string.IsNullOrEmpty(s.Replace(" ", "")))
          continue;

        string[] v = s.Split(separatorBetweenPropertyAndValue, StringSplitOptions.RemoveEmptyEntries);

        // A segment with no arrow, or with more than one, is skipped rather than guessed at.
        if (v.Length != 2)
          continue;

        if (string.IsNullOrEmpty(v[0]))
          continue;

        if (string.IsNullOrEmpty(v[0].Replace(" ", "")))
          continue;

        if (string.IsNullOrEmpty(v[1]))
          continue;

        if (string.IsNullOrEmpty(v[1].Replace(" ", "")))
          continue;

        // Note:
        // 1. Имя параметра (СВОЙСТВА) преобразовывем в ВАРХНИЙ РЕГИСТР!
        // 2. Значение парамера (СВОЙСТВА)
        // - убираем квадратные скобки,
        // - убираем возможно первые и последние пробелы.
        properties.Add
        (
          v[0].ToUpper().Replace(" ", "").Replace("[", "").Replace("]", ""), 
          v[1].Trim().Replace("[", "").Replace("]", "")
        );
      }
    }
  }
}
