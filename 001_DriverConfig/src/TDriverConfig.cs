/*
 * Opens the driver configuration dialog and shows message boxes for callers of the three
 * implemented interfaces. Each Show overload first checks the database connection and sets the
 * application's modal-form flag. It then builds a ConfigForm from either one configuration string
 * or a dictionary of configurations, fills its tree for the given driver ID and shows it modally.
 * The flag is reset in finally, and exceptions are logged and reported as false.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Fors.Bastion.Com;

namespace DriverConfig
{
  /// <summary>
  /// Конфигурация драйвера
  /// </summary>
  public class TDriverConfig : IDriverConfig, IDriverConfigExt, IDriverConfigVer3
  {
    /// <summary>
    /// Returns true only when the form was built, shown and closed without an exception. With no
    /// database connection it warns the user and returns false.
    /// </summary>
    public bool Show(
      IBCore      ACore,
      int         ADrvID,
      string      ANewConfig)
    {
      var lResult = false;
      if (ACore.DBManager.IsDBConnected)
      {
        try
        {
          ACore.AppEnviron.HaveModalForm = true;
          var lForm = new ConfigForm(ANewConfig);
          lForm.CreateTree(ACore, ADrvID);
          lForm.ShowDialog();
          lForm.Dispose();
          lResult = true;
        }
        catch (Exception ex)
        {
          BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка создания формы конфигуратора: " + ex.Message, new object[0]);
        }
        finally
        {
          ACore.AppEnviron.HaveModalForm = false;
        }  
      }
      else
        MessageBox.Show("Нет связи с базой данных", "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return lResult;
    }

    /// <summary>
    /// Follows the same sequence as the string overload, but the form receives all drivers'
    /// configurations keyed by int.
    /// </summary>
    public bool Show(
      IBCore                    ACore,
      int                       ADrvID,
      Dictionary<int, string>   AAllDriversConfig)
    {
      var lResult = false;
      if (ACore.DBManager.IsDBConnected)
      {
        try
        {
          ACore.AppEnviron.HaveModalForm = true;
          var lForm = new ConfigForm(AAllDriversConfig);
          lForm.CreateTree(ACore, ADrvID);
          lForm.ShowDialog();
          lForm.Dispose();
          lResult = true;
        }
        catch (Exception ex)
        {
          BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка создания формы конфигуратора: " + ex.Message, new object[0]);
        }
        finally
        {
          ACore.AppEnviron.HaveModalForm = false;
        }
      }
      else
        MessageBox.Show("Нет связи с базой данных", "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return lResult;
    }

    public bool Show(IBCore   ACore,
                     int      ADrvID)
    {
      return Show(ACore, ADrvID, "");
    }

    public void ShowMessage(
      string   AText, 
      string   ACaption, 
      byte     AMessageBoxIcon)
    {
      // The byte is cast straight to MessageBoxIcon, so the caller passes that enum's numeric
      // value, such as 48 for Exclamation.
      MessageBox.Show(AText, ACaption, MessageBoxButtons.OK, (MessageBoxIcon)AMessageBoxIcon);
    }

    public byte ShowMessage(
      string   AText,
      string   ACaption,
      byte     AMessageBoxIcon,
      byte     AMessageButton)
    {
      // The button the user chose is returned as the numeric DialogResult value, for example 1 for
      // OK.
      return (byte)MessageBox.Show(AText, ACaption, (MessageBoxButtons)AMessageButton, (MessageBoxIcon)AMessageBoxIcon);
    }
  }
}
