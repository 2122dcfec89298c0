/*
 * Holds the configurator constants, a two-way table between numeric device type codes (0 to 48)
 * and their display names, and the text templating used for calculated parameters.
 * GetBranchStringForCalc fills letter placeholders inside bracket groups with ancestor addresses
 * found by GetSomeParentAddr, and leaves %A untouched. GetCalculatedStringForCalc handles only %A:
 * it substitutes the current address and evaluates the group as arithmetic through Evaluate. Both
 * methods log any exception and return the text as processed up to that point.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace DriverConfig
{
  public static class TConst
  {
    public const string ConfigFilePath = "TELNOLIO";
    public const string ConfigFileName = "BastionConfigurator.xml";
    public const string ConfigCaptionOne = "Конфигуратор драйвера";
    public const string ConfigCaptionMany = "Конфигуратор драйверов";
    public const string CommonParamText = "\t\t\t\t\t\t\t\t\t\tОбщие параметры";

    /// <summary>
    /// Returns the display name for a device type code, and the unknown-device name for any code
    /// outside 0 to 48. Must stay in step with GetDevTypeByName so that each code round-trips.
    /// </summary>
    public static string GetDevTypeByID(int ADevType)
    {
      switch (ADevType)
      {
        case 0: return "Драйвер";
        case 1: return "Камера";
        case 2: return "Камера на поворотнике";
        case 3: return "Дверь";
        case 4: return "Ворота";
        case 5: return "Контроллер";
        case 6: return "Охранный шлейф";
        case 7: return "Металлодетектор";
        case 8: return "Пожарный шлейф";
        case 9: return "Тревожная кнопка";
        case 10: return "Выход";
        case 11: return "План";
        case 12: return "Тревожный вход";
        case 13: return "Раздел";
        case 14: return "Дымовой датчик";
        case 15: return "Тепловой датчик";
        case 16: return "Пожарная кнопка";
        case 17: return "Адресный подшлейф";
        case 18: return "Пожарная группа";
        case 19: return "Считыватель";
        case 20: return "Клавиатура";
        case 21: return "Круглосуточная охранная зона";
        case 22: return "Турникет";
        case 23: return "Модуль мониторинга";
        case 24: return "Модуль управления";
        case 25: return "Шлюз";
        case 26: return "Сервер";
        case 27: return "Группа разделов";
        case 28: return "Сетевой контроллер";
        case 29: return "Оператор";
        case 30: return "Пользователь";
        case 31: return "Локальный раздел";
        case 32: return "Адресное устройство";
        case 33: return "Радиорасширитель охранно-пожарный";
        case 34: return "Глобальный раздел";
        case 35: return "Маршрут";
        case 36: return "Контрольная точка";
        case 37: return "Виртуальное устройство типа 1";
        case 38: return "Виртуальное устройство типа 2";
        case 39: return "Виртуальное устройство типа 3";
        case 40: return "Сетевая группа";
        case 41: return "Контроллер Elsys-MB-IP";
        case 42: return "Порт";
        case 43: return "Группа устройств";
        case 44: return "Панель Esa";
        case 45: return "Панель Mesa";
        case 46: return "Сценарий";
        case 47: return "Группа управления охраной";
        case 48: return "Светильник";
        default: return "Неизвестное устройство";
      }
    }

    /// <summary>
    /// Inverse of GetDevTypeByID, matching the name exactly and case-sensitively. A name not in the
    /// table returns 0, the same code as the first entry, so the result alone does not show whether
    /// the name was recognized.
    /// </summary>
    public static int GetDevTypeByName(string ADevTypeName)
    {
      switch (ADevTypeName)
      {
        case "Драйвер": return 0;
        case "Камера": return 1;
        case "Камера на поворотнике": return 2;
        case "Дверь": return 3;
        case "Ворота": return 4;
        case "Контроллер": return 5;
        case "Охранный шлейф": return 6;
        case "Металлодетектор": return 7;
        case "Пожарный шлейф": return 8;
        case "Тревожная кнопка": return 9;
        case "Выход": return 10;
        case "План": return 11;
        case "Тревожный вход": return 12;
        case "Раздел": return 13;
        case "Дымовой датчик": return 14;
        case "Тепловой датчик": return 15;
        case "Пожарная кнопка": return 16;
        case "Адресный подшлейф": return 17;
        case "Пожарная группа": return 18;
        case "Считыватель": return 19;
        case "Клавиатура": return 20;
        case "Круглосуточная охранная зона": return 21;
        case "Турникет": return 22;
        case "Модуль мониторинга": return 23;
        case "Модуль управления": return 24;
        case "Шлюз": return 25;
        case "Сервер": return 26;
        case "Группа разделов": return 27;
        case "Сетевой контроллер": return 28;
        case "Оператор": return 29;
        case "Пользователь": return 30;
        case "Локальный раздел": return 31;
        case "Адресное устройство": return 32;
        case "Радиорасширитель охранно-пожарный": return 33;
        case "Глобальный раздел": return 34;
        case "Маршрут": return 35;
        case "Контрольная точка": return 36;
        case "Виртуальное устройство типа 1": return 37;
        case "Виртуальное устройство типа 2": return 38;
        case "Виртуальное устройство типа 3": return 39;
        case "Сетевая группа": return 40;
        case "Контроллер Elsys-MB-IP": return 41;
        case "Порт": return 42;
        case "Группа устройств": return 43;
        case "Панель Esa": return 44;
        case "Панель Mesa": return 45;
        case "Сценарий": return 46;
        case "Группа управления охраной": return 47;
        case "Светильник": return 48;
        default: return 0;
      }
    }

    /// <summary>
    /// Walks ANextParentCounter levels up the Parent chain and returns that ancestor's Addr, where
    /// 0 means the node itself. If the chain ends early, or the counter is negative, the result is
    /// 0. Example: counter 2 on a node with a parent and grandparent returns the grandparent's
    /// Addr, but with only a parent it returns 0.
    /// </summary>
    public static int GetSomeParentAddr(int ANextParentCounter, TDeviceNodeData ANode)
    {
      var lResult = 0;
      var lCurNode = ANode;
      if (ANextParentCounter == 0)
        lResult = lCurNode.Addr;
      else
        for (var i = 1; i <= ANextParentCounter; i++)
        {
          if (lCurNode.Parent == null) break;
          lCurNode = lCurNode.Parent;
          if (i == ANextParentCounter) lResult = lCurNode.Addr;
        }
      return lResult;
    }


    /// <summary>
    /// Replaces a percent sign plus a letter inside each [..] group with an ancestor address. The
    /// letter's position in the alphabet is the number of levels to climb, so %B gives the parent's
    /// address and %C the grandparent's. %A is left for GetCalculatedStringForCalc, a percent sign
    /// followed by a blank is skipped, and with a null node nothing is replaced. A '[' with no
    /// later ']' makes Substring throw, which is logged.
    /// </summary>
    public static string GetBranchStringForCalc(string AName, TDeviceNodeData ADeviceNodeData)
    {
      var lResult = AName;
      int lStartPos = -1;
      try
      {
        while (lResult.IndexOf("[", lStartPos + 1, System.StringComparison.Ordinal) >= 0)
        {
          lStartPos = lResult.IndexOf("[", lStartPos + 1, System.StringComparison.Ordinal);
          //Найдем "конец строки"
          var lEndPos = lResult.IndexOf("]", lStartPos + 1, System.StringComparison.Ordinal) + 1;
          //участок строки, которую надо вычислить
          var lNeedExpr = lResult.Substring(lStartPos, lEndPos - lStartPos).ToUpper();
          // lNeedExpr was upper-cased, so the placeholder letter is looked up in the upper-case
          // alphabet below.
          int lPercentPos = -1;
          while (lNeedExpr.IndexOf("%", lPercentPos + 1, System.StringComparison.Ordinal) > 0)
          {
            lPercentPos = lNeedExpr.IndexOf("%", lPercentPos + 1, System.StringComparison.Ordinal);
            if (lNeedExpr.Length > lPercentPos + 1)
            {
              if (lNeedExpr[lPercentPos + 1].ToString() != " ")
              {
                var lPlaceholder = lNeedExpr.Substring(lPercentPos, 2);
                if (ADeviceNodeData != null)
                 if (lPlaceholder != "%A")
                   {
                     // A character that is not a letter gives IndexOf -1, for which
                     // GetSomeParentAddr returns 0, so %5 becomes 0.
                     var lCalcAddr = GetSomeParentAddr("ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(lPlaceholder[1].ToString(), System.StringComparison.Ordinal), ADeviceNodeData);
                     // The whole bracketed text is replaced in lResult, so identical bracket
                     // groups elsewhere in the string are rewritten at the same time. The group
                     // text is updated with it, so a second placeholder in the group still matches.
                     var lNewExpr = lNeedExpr.Replace(lPlaceholder, lCalcAddr.ToString());
                     lResult = lResult.Replace(lNeedExpr, lNewExpr);
                     lNeedExpr = lNewExpr;
                   }
              }
              else lPercentPos++;
            }
            else lPercentPos++;
          }
        }
      }
      catch (System.Exception ex)
      {
        // The exception is swallowed, so the caller gets lResult with whatever replacements were
        // made before the failure.
        BastionCommonConst.TLogCommonFunc.DebugMes("Ошибка вычисления калькулируемого параметра GetBranchStringForCalc. Строка=" + AName + ", exception: " + ex.Message, new object[0]);
      }
      return lResult;
    }


    /// <summary>
    /// Evaluates arithmetic with the XPath engine. It pads +, - and * with blanks because XPath
    /// allows '-' inside names, turns '/' into div and '%' into mod, and evaluates number(...)
    /// against an empty '&lt;r/&gt;' document. Example: "3*10+5" gives 35. Text that is not valid
    /// XPath throws, and text that is not a number yields NaN.
    /// </summary>
    private static double Evaluate(string AExpression)
    {
      // Denotes tokens by padding them with blanks:
      var pattern = "([\\+\\-\\*])";
      var withBlanks = new Regex(pattern).Replace(AExpression, " ${1} ");
      // Replaces "/" and "%" with div and mod since change is non-tokenized
      withBlanks = withBlanks.Replace("/", " div ").Replace("%", " mod ");
      // prefixes 'number' to aid in XPath computation:
      var xpath = "number(" + withBlanks + ")";
      // Evaluates and returns result, since numbers are IEEE 754 we should expect
      // identical IEEE 754 results!!
      var doc = new XPathDocument(new StringReader("<r/>"));
      var nav = doc.CreateNavigator();
      return System.Convert.ToDouble(nav.Evaluate(xpath));
    }

    


    /// <summary>
    /// Evaluates each [..] group whose first percent sign is followed by A or a. It substitutes the
    /// address and lower-cases the group so the XPath keywords div and mod are recognized. Then it
    /// replaces every occurrence of the bracketed text in lResult with the absolute value of the
    /// truncated result. Example: "Zone [%A*10-45]" with address 3 gives -15, written as "Zone 15".
    /// Groups with another placeholder or none are left as written.
    /// </summary>
    public static string GetCalculatedStringForCalc(string AName, int ACurrentAddr)
    {
      var lResult = AName;
      var lHelperString = AName;
      try
      {
        // lHelperString is cut after each processed group, and the scan restarts at the start of
        // the remaining text.
        for (var lStartPos = -1; lHelperString != "" && lHelperString.IndexOf("[", lStartPos + 1, System.StringComparison.Ordinal) >= 0; lStartPos++)
        {
          lStartPos = lHelperString.IndexOf("[", lStartPos + 1, System.StringComparison.Ordinal);
          // Найдем "конец" строки
          var lEndPos = System.Math.Min(lHelperString.IndexOf("]", lStartPos + 1, System.StringComparison.Ordinal), (lHelperString.Length - 1)) + 1;
          // Участок строки, который надо вычислить
          var lCalcStr = lHelperString.Substring(lStartPos, lEndPos - lStartPos);
          var lNeedExpr = (lCalcStr.Replace("[", "")).Replace("]", "");
          var lPercentPos = lNeedExpr.IndexOf("%", 0, System.StringComparison.Ordinal);
          if (lPercentPos >= 0)
          {
            // Only the first percent sign in the group is examined. A percent sign that ends the
            // group makes Substring throw, which is logged below.
            var lPlaceholder = lNeedExpr.Substring(lPercentPos, 2);
            if (lPlaceholder.ToUpper() == "%A")
            {
              lNeedExpr = lNeedExpr.Replace(lPlaceholder, ACurrentAddr.ToString()).ToLower();
              var number = Evaluate(lNeedExpr);
              // Truncate then Abs drops the fraction and the sign. A NaN result, or one printed in
              // exponent form, is rejected by long.Parse and ends processing through the catch.
              lResult = lResult.Replace(lCalcStr, long.Parse(System.Math.Abs(System.Math.Truncate(number)).ToString(System.Globalization.CultureInfo.InvariantCulture)).ToString());
            }
          }
          lHelperString = lHelperString.Substring(lEndPos, (lHelperString.Length - lEndPos));
          // The loop's step then makes the next search start at index 0.
          if (lEndPos > 0) lStartPos = -2;
        }
      }
      catch (System.Exception ex)
      {
        // The exception is swallowed, so groups after the failing one stay unevaluated.
        BastionCommonConst.TLogCommonFunc.DebugMes("Ошибка вычисления калькулируемого параметра GetCalculatedStringForCalc. Строка="
          + AName + ", адрес=" + ACurrentAddr + ", exception: " + ex.Message, new object[0]);
      }
      return lResult;
    }


    /// <summary>
    /// A static field rather than a constant, so it can be reassigned at run time.
    /// </summary>
    public static string FocusedNodes = "FocusedElementWithDrvID";

    /// <summary>
    /// Конвертация float из строки для БД (2 разных разделителя)
    /// </summary>
    /// <param name="ASourceString">Исходная строка для конвертации</param>
    /// <returns></returns>
    public static float GetFloatFromDBString(string ASourceString)
    {
      // A clone of the invariant culture is edited, so neither the current culture nor its group
      // separator takes part. With "," as decimal separator and NumberStyles.Any, both comma and
      // dot forms stored in the database can be parsed ("." as the currency decimal separator).
      var lDBCulture = (System.Globalization.CultureInfo) System.Globalization.CultureInfo.InvariantCulture.Clone();
      lDBCulture.NumberFormat.NumberDecimalSeparator = ",";

      // float.Parse throws on null and on text that fits neither form.
      return float.Parse(ASourceString, System.Globalization.NumberStyles.Any, lDBCulture);
    }
  }
}
