using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Fors.Bastion.Com;

namespace DriverConfig
{
  /// <summary>
  /// Открытие конфигуратора драйвера
  /// </summary>
  public interface IDriverConfig
  {
    bool Show(IBCore ACore, int ADrvID);
  }

  /// <summary>
  /// Открытие конфигуратора с новой конфигурацией от оборудования
  /// </summary>
  public interface IDriverConfigExt
  {
    bool Show(IBCore ACore, int ADrvID, string ANewConfig);
  }

  /// <summary>
  /// Открытие конфигуратора с конфигурациями всех драйверов и сообщения пользователю
  /// </summary>
  public interface IDriverConfigVer3
  {
    bool Show(IBCore ACore, int ADrvID, Dictionary<int, string> AAllDriversConfig);
    void ShowMessage(string AText, string ACaption, byte AMessageBoxIcon);
    byte ShowMessage(string AText, string ACaption, byte AMessageBoxIcon, byte AMessageButton);
  }

  /// <summary>
  /// Ход длительной операции
  /// </summary>
  public interface IExtConfigAsyncCallback
  {
    void SetProgress(int CurrentValue, int MaxValue);
  }

  /// <summary>
  /// Внешняя библиотека импорта/экспорта конфигурации
  /// </summary>
  public interface IExtConfig
  {
    Task<Tuple<bool, string>> ConfigImport(string AData, IExtConfigAsyncCallback ACallback, CancellationToken ACancel);
    Task<Tuple<bool, string>> ConfigExport(string AData, IExtConfigAsyncCallback ACallback, CancellationToken ACancel);
  }

  /// <summary>
  /// Редактор параметра в таблице свойств
  /// </summary>
  public enum TEditorType
  {
    StandardEditor,
    DefName,
    FilePath,
    DirPath,
    Password,
    Calc
  }

  /// <summary>
  /// Длительные операции, выполняемые в TWaitForm
  /// </summary>
  public enum TLongOperationID
  {
    Load,
    Save,
    Add,
    Delete,
    DeleteFromChild
  }
}
