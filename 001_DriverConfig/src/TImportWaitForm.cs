/*
 * Runs a modal wait dialog that either imports device configuration XML into the main form's
 * device tree or exports the selected subtree to a file, showing progress in three stages with
 * labels, stage images and a progress bar. RunImportExport shows the form, and the Shown handler
 * does all the work asynchronously. FCanClose lets the handler's own final Close go through, while
 * any earlier close asks the user and cancels the shared token. Import turns XML, read directly or
 * produced by an IExtConfig extension library, into add, change and delete lists against the
 * selected device, has the user confirm them in ImportChangeForm, and then passes them to the main
 * form's LoadTreeFromFile. Export gets the tree and groups from the main form, optionally passes
 * them through the library, and writes the XML to the path in FData. FullSystemImport applies the
 * same diffing to per-driver XML at startup without the staged dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace DriverConfig
{
    /// <summary>
    /// One instance serves one operation, because the direction, data, library path and delete mode
    /// are fixed in the constructor and never changed afterwards.
    /// </summary>
    public class TImportWaitForm : Form
    {
        /// <summary>
        /// Owns the device tree, the image lists and the load, save, rollback and refresh
        /// operations this form drives. Its selected tree node is the device that import and export
        /// work on.
        /// </summary>
        private readonly ConfigForm FMainForm; // Основная форма

        /// <summary>
        /// An empty string means no extension library is used, so the XML is read or written
        /// directly.
        /// </summary>
        private readonly string FDllPath;  // Внешний файл
        /// <summary>
        /// For import without a library, this holds the XML text itself, which goes to LoadXml.
        /// With a library, it is passed to ConfigImport. For export, it is the file path given to
        /// XElement.Save.
        /// </summary>
        private readonly string FData; // Путь к файлу
        /// <summary>
        /// Created again in the Shown handler and cancelled only when the user confirms a close in
        /// FormClosing. Its token goes to the library and to the main form's load and save calls.
        /// </summary>
        private CancellationTokenSource FCancelTokenSource = null; // Объект для отмены
        /// <summary>
        /// Built from the main form and passed as the progress callback to every library and main
        /// form call in the Shown handler. FullSystemImport passes null instead.
        /// </summary>
        private readonly TCallbackObject FCallbackObject; // Прогрессивный бар

        /// <summary>
        /// Stays false while work runs, so FormClosing asks before closing. It is set to true just
        /// before each Close the code issues itself, so those closes pass without a prompt.
        /// </summary>
        private bool FCanClose; // Окно можно закрыть

        private readonly bool FIsImport; // Импорт или экспорт
        //Данные заполняющиеся при импорте
        private bool FIsAnyChanged; // Были ли изменения  
        /// <summary>
        /// When false, CollectDeletes is skipped and the delete list stays empty.
        /// RebuildListsWithIDs then has no deleted devices to turn back into changes.
        /// </summary>
        private readonly bool FIsDeleteMissed; // Удалять отсутствующие устройства

        /// <summary>
        /// Set on each call by RunImportExport and forwarded unchanged to LoadTreeFromFile.
        /// </summary>
        private bool FIsLoadConfigOnStart;
        /// <summary>
        /// Keys are compared with BSubDevice.SDN of the top-level tree nodes in FullSystemImport.
        /// Values are the XML text for that driver.
        /// </summary>
        private readonly Dictionary<int, string> FAllDriversConfig;

        /// <summary>
        /// Only stores its arguments and builds the callback object. No work starts until the form
        /// is shown.
        /// </summary>
        public TImportWaitForm(ConfigForm AMainForm, string ADllPath, string AData, Dictionary<int, string> AAllDriversConfig, bool AIsImport, bool AIsDeleteMissed)
        {
            // Runs first so the controls exist, and the Shown and FormClosing handlers are wired,
            // before any field is used.
            InitializeComponent();

            FIsImport = AIsImport;
            FIsDeleteMissed = AIsDeleteMissed;
            FMainForm = AMainForm;
            FDllPath = ADllPath;
            FData = AData;
            FAllDriversConfig = AAllDriversConfig;
            FCallbackObject = new TCallbackObject(FMainForm);
        }

        /// <summary>
        /// Запуск импорта/экспорта конфигурации
        /// </summary>
        public bool RunImportExport(bool AIsLoadConfigOnStart = false)
        {
            // Cleared so the result reflects only this run. The import path later sets it from
            // LoadTreeFromFile's second item, and the export path sets it to whether the file was
            // saved.
            FIsAnyChanged = false;
            FIsLoadConfigOnStart = AIsLoadConfigOnStart;

            // ShowDialog blocks until the form closes. The Shown event starts the work, and the
            // handler's own Close ends the dialog. The returned value is therefore read after all
            // stages finish, or after the user confirmed a close.
            ShowDialog();

            return FIsAnyChanged;
        }

        /// <summary>
        /// Импорт/экспорт конфигурации
        /// </summary>
        private async void TImportWaitForm_Shown(object sender, EventArgs e)
        {
            // Carries success from one stage to the next. Each stage runs only if it is true, and
            // most stages first reset it to false, so only an explicit success lets the following
            // stage start.
            var result = false;

            // A bold label with image 1 of WaitImageList marks the running stage, a regular label
            // with image 0 a finished one, and no image a pending one. The same pattern repeats at
            // every stage switch below.
            Label1.Font = new System.Drawing.Font(Label1.Font, System.Drawing.FontStyle.Bold);
            Image1.Image = FMainForm.WaitImageList.Images[1];

            Label2.Font = new System.Drawing.Font(Label2.Font, System.Drawing.FontStyle.Regular);
            Image2.Image = null;

            Label3.Font = new System.Drawing.Font(Label2.Font, System.Drawing.FontStyle.Regular);
            Image3.Image = null;

            ProgressBar.Value = 0;

            // A new token source for each run. FormClosing cancels it when the user confirms
            // aborting.
            FCancelTokenSource = new CancellationTokenSource();

            if (FIsImport)
            {
                ///////////////////////////////РАЗБОР ДАННЫХ ИЗ ФАЙЛА
                Text = @"Импорт данных из файла";
                Label1.Text = @"Разбор данных из файла конфигурации";
                Label2.Text = @"Анализ изменений";
                Label3.Text = @"Загрузка данных в конфигуратор";

                // Stays empty unless the library reports success or FData is used directly. result
                // tells the next stage whether this holds XML to parse.
                var parsedTree = "";

                //Если указан путь к внешней dll - вычитываем данные из нее, а не из файла
                if (FDllPath != "")
                {
                    try
                    {
                        // Loads the assembly and takes the first type whose interfaces include
                        // IExtConfig. Errors from LoadFrom, GetTypes and the checks below all land
                        // in the catch, which shows them with the library's file name.
                        var extConfigType = Assembly.LoadFrom(FDllPath).GetTypes().FirstOrDefault(type => type.GetInterfaces().Contains(typeof(IExtConfig)));
                        if (extConfigType == null)
                        {
                            throw new Exception("Ошибка загрузки DLL: не получен тип");
                        }

                        // Activator.CreateInstance needs a public parameterless constructor on the
                        // found type.
                        var extConfigImpl = (IExtConfig)Activator.CreateInstance(extConfigType);
                        if (extConfigImpl == null)
                        {
                            throw new Exception("Ошибка загрузки DLL: не создан инстанс");
                        }

                        // The library receives FData, the callback and the token. It answers with
                        // a pair: a success flag, and either the XML text or an error message.
                        var importString = await extConfigImpl.ConfigImport(FData, FCallbackObject, FCancelTokenSource.Token);
                        if (importString == null)
                        {
                            throw new Exception("ConfigImport во внешней DLL вернул null");
                        }

                        // If cancellation was requested, result stays false and the import ends
                        // with no message.
                        if (!FCancelTokenSource.IsCancellationRequested)
                        {
                            if (importString.Item1)
                            {
                                result = true;
                                parsedTree = importString.Item2;
                            }
                            else
                            {
                                // On failure the second item is shown as the error text and result
                                // stays false, so the analysis and load stages are skipped.
                                MessageBox.Show(importString.Item2, FMainForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(@"Ошибка в библиотеке расширения конфигуратора """ + Path.GetFileName(FDllPath) + @"""" + Environment.NewLine + @"Исключение: """ + exc.Message + @"""", FMainForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    // Without a library, FData is taken as the XML text itself.
                    parsedTree = FData;
                    result = true;
                }

                var addingList = new List<TAddOrChangeItem>(); // Список добавляемых
                var changingList = new List<TAddOrChangeItem>(); // Список изменяемых
                var deletingList = new List<TDeviceNodeData>(); // Список удаляемых
                // Each tuple is a GUO group address and its CanModify flag, as read by
                // CollectGUOGroups.
                var guoList = new List<Tuple<int, bool>>(); // Список GUO (List<<Номер, Изменение>) 
                // Maps an ID parameter value to the device in the selected subtree that carries
                // it. CollectIDs fills it, and it is also passed to LoadTreeFromFile.
                var ids = new Dictionary<string, TDeviceNodeData>(); // Словарь замен назначений
                // Taken from the confirmation form's checkbox and passed to LoadTreeFromFile.
                var renameSameValues = false; // Заменять одинаковые по уникальным свойствам значения                

                //ЗАГРУЗКА В TReeView ИЗМЕНЕНИЙ                
                if (result)
                {
                    // Cleared so that only a Yes in the confirmation form lets the load stage run.
                    // Any exception below also leaves it false.
                    result = false;

                    //Меняем этапы
                    try
                    {
                        Label1.Font = new System.Drawing.Font(Label1.Font, System.Drawing.FontStyle.Regular);
                        Image1.Image = FMainForm.WaitImageList.Images[0];

                        Label2.Font = new System.Drawing.Font(Label2.Font, System.Drawing.FontStyle.Bold);
                        Image2.Image = FMainForm.WaitImageList.Images[1];

                        Label3.Font = new System.Drawing.Font(Label2.Font, System.Drawing.FontStyle.Regular);
                        Image3.Image = null;

                        ProgressBar.Value = 0;

                        // The selected node's Tag must be a TDeviceNodeData. With no selection,
                        // the resulting exception is caught by the outer catch and reported as a
                        // load error.
                        var parentNodeData = (TDeviceNodeData)FMainForm.TreeView.SelectedNode.Tag; // Текущее выделенное устройство

                        var xmlDoc = new XmlDocument(); // Разбор синтаксиса XML документа
                        // A null resolver stops the XmlDocument from resolving external references
                        // such as DTDs while loading.
                        xmlDoc.XmlResolver = null;

                        //Проверка сформированного документа на правильность
                        try
                        {
                            // Only well-formedness is checked here. Attribute values are parsed
                            // later by the collectors, and their exceptions reach the outer catch.
                            xmlDoc.LoadXml(parsedTree);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(@"Некорректный файл конфигурации:" + Environment.NewLine + ex.Message, Text, MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            // FCanClose is set before Close so FormClosing lets the form close
                            // without asking. The return skips the rest of the handler.
                            FCanClose = true;
                            Close();
                            return;
                        }
                        ProgressBar.Value = 20;
                        // Составление списков изменяемого, добавляемого и удаляемого
                        CollectChanges(xmlDoc.DocumentElement.ChildNodes, parentNodeData, ref changingList, ref addingList, true);
                        ProgressBar.Value = 40;
                        if (FIsDeleteMissed)
                            CollectDeletes(xmlDoc.DocumentElement.ChildNodes, parentNodeData, ref deletingList);
                        ProgressBar.Value = 50;
                        // Замена имен и назначений устройств при условии совпадения уникальной комбинации параметров
                        CollectIDs(parentNodeData, ref ids);
                        RebuildListsWithIDs(parentNodeData, ref addingList, ref changingList, ref deletingList, ids);
                        ProgressBar.Value = 60;
                        //Cписок GUO
                        CollectGUOGroups(xmlDoc.DocumentElement.ChildNodes, ref guoList);
                        ProgressBar.Value = 70;
                        //Создание окна с изменениями
                        var form = new ImportChangeForm();

                        // The preview gets the main form's DevIcon16List, so the IconIndex values
                        // set by FillFullTree pick icons from it.
                        form.DeletingTreeView.ImageList = FMainForm.DevIcon16List;

                        // With deletions, the form is 500 high, resizable and maximizable, and
                        // shows the preview tree. Without them, it is a fixed 160-high prompt.
                        if (deletingList.Count > 0)
                            form.Height = 500;
                        else
                            form.Height = 160;
                        form.DeletingTreeView.Visible = deletingList.Count > 0;
                        form.DeletingLabel.Visible = deletingList.Count > 0;
                        form.MaximizeBox = deletingList.Count > 0;
                        if (deletingList.Count > 0)
                        {
                            form.FormBorderStyle = FormBorderStyle.Sizable;
                        }
                        else
                        {
                            form.FormBorderStyle = FormBorderStyle.FixedSingle;
                        }

                        if (deletingList.Count > 0)
                        {
                            // BeginUpdate, with EndUpdate in finally, suppresses repainting while
                            // nodes are added and pruned, even if building throws.
                            form.DeletingTreeView.BeginUpdate();

                            try
                            {
                                // The selected device itself is the gray root of the preview.
                                // FillTreeOfDeletingDevices hangs its subtree below it and keeps
                                // only the branches that lead to deleted devices.
                                var treeNode = new TreeNode(parentNodeData.Name, parentNodeData.ParsedElement.IconIndex, parentNodeData.ParsedElement.IconIndex)
                                {
                                    ForeColor = System.Drawing.Color.DarkGray
                                };
                                form.DeletingTreeView.Nodes.Add(treeNode);
                                FillTreeOfDeletingDevices(treeNode, parentNodeData, deletingList, form.DeletingTreeView);
                                treeNode.ExpandAll();
                            }
                            finally
                            {
                                form.DeletingTreeView.EndUpdate();
                            }
                        }

                        ProgressBar.Value = 90;

                        // Only a Yes from the confirmation form counts as approval. Any other
                        // result ends the import with the cancellation message.
                        result = form.ShowDialog() == DialogResult.Yes;

                        // The checkbox is read before Dispose, while the form's controls still
                        // exist.
                        renameSameValues = form.RenameCheckBox.Checked;
                        form.Dispose();

                        ProgressBar.Value = 100;

                        if (!result)
                            MessageBox.Show(@"Импорт конфигурации отменён", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(@"Ошибка загрузки файла конфигурации:" + Environment.NewLine + ex.Message, Text, MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        FCanClose = true;
                        Close();
                        return;
                    }
                }

                ///////////////////////////////ЗАГРУЗКА ДАННЫХ В КОНФИГУРАТОР                
                if (result)
                {
                    // Reset so that an exception from LoadTreeFromFile leaves it false and leads
                    // to the rollback question.
                    result = false;

                    Label1.Font = new System.Drawing.Font(Label1.Font, System.Drawing.FontStyle.Regular);
                    Image1.Image = FMainForm.WaitImageList.Images[0];

                    Label2.Font = new System.Drawing.Font(Label2.Font, System.Drawing.FontStyle.Regular);
                    Image2.Image = FMainForm.WaitImageList.Images[0];

                    Label3.Font = new System.Drawing.Font(Label3.Font, System.Drawing.FontStyle.Bold);
                    Image3.Image = FMainForm.WaitImageList.Images[1];

                    ProgressBar.Value = 0;

                    // При изменении родительского оборудования учитывать корневое, чтобы запустить перерасчет всех _Parent 
                    bool isParentChange = false;
                    // Looks for any change item with ParentDeviceNodeForIDs set. Finding one makes
                    // the refresh below rebuild the whole tree instead of only the children of the
                    // selected node.
                    foreach (var item in changingList)
                        if (item.ParentDeviceNodeForIDs != null)
                        {
                            isParentChange = true;
                            break;
                        }

                    try
                    {
                        // Passes all lists, the ID map and the rename choice to the main form. The
                        // first item of the result is success, and the second is whether anything
                        // changed.
                        var loadResult = await FMainForm.LoadTreeFromFile((TDeviceNodeData)FMainForm.TreeView.SelectedNode.Tag, FCallbackObject, FCancelTokenSource.Token,
                            changingList, addingList, deletingList, guoList, ids, renameSameValues, FIsLoadConfigOnStart);
                        result = loadResult.Item1;
                        FIsAnyChanged = loadResult.Item2;
                    }
                    catch (Exception ex)
                    {
                        // The exception is only logged. result stays false, so the rollback
                        // question follows.
                        BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка загрузки конфигурации в дерево: " + ex.Message);
                    }

                    //Если ошибка при импорте - откат
                    if (!result && MessageBox.Show(@"Ошибка обработки файла конфигурации." + Environment.NewLine + @"Возможны некорректное обновление данных и нестабильная работа." + Environment.NewLine + @"Отменить частично проведённые изменения?",
                            FMainForm.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                    {
                        // Runs only when loading failed and the user answered Yes. A No makes the
                        // whole condition false, so control falls to the else branch, and a
                        // partial change is still refreshed into the tree when FIsAnyChanged is
                        // set.
                        FMainForm.RollbackAll();
                    }
                    else if (FIsAnyChanged)
                    {
                        //При добавлении дерево перестраиваем полностью, т.к. построение сделано поуровнево для выполнения алгоритма сравнения доп. свойств
                        if (isParentChange)
                        {
                            FMainForm.UpdateAllTree(FMainForm.TreeView.SelectedNode.FullPath);
                        }
                        else
                        {
                            FMainForm.UpdateChildsFromSelectedNode();
                        }

                        FMainForm.OnChangedData();
                    }

                    Label3.Font = new System.Drawing.Font(Label2.Font, System.Drawing.FontStyle.Regular);
                    Image3.Image = FMainForm.WaitImageList.Images[0];
                    // The bar ends full whatever the outcome of this stage.
                    ProgressBar.Value = ProgressBar.Maximum;
                }
            }
            else
            {
                ///////////////////////////////ЭКСПОРТ
                Text = @"Экспорт данных в файл";
                Label1.Text = @"Подготовка устройств и параметров";
                Label2.Text = @"Подготовка группировок";
                Label3.Text = @"Формирование данных в файл конфигурации";

                // Stays null unless SaveTreeToFile returns a helper. The later stages read its
                // XMLTree.
                TExportHelper export = null;

                //Запоминываем XML которые уже проверены и в которые уже включены исключённые параметры
                try
                {
                    export = await FMainForm.SaveTreeToFile((TDeviceNodeData)FMainForm.TreeView.SelectedNode.Tag, FCallbackObject, FCancelTokenSource.Token);
                    // SaveTreeToFile returning null or throwing leaves result false, so the
                    // remaining stages are skipped and no success message is shown.
                    result = export != null;
                }
                catch (Exception ex)
                {
                    BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка подготовки выгрузки в файл: " + ex.Message);
                }

                ////Меняем этапы
                if (result)
                {
                    Label1.Font = new System.Drawing.Font(Label1.Font, System.Drawing.FontStyle.Regular);
                    Image1.Image = FMainForm.WaitImageList.Images[0];

                    Label2.Font = new System.Drawing.Font(Label2.Font, System.Drawing.FontStyle.Bold);
                    Image2.Image = FMainForm.WaitImageList.Images[1];

                    ProgressBar.Value = 0;

                    //Переходим к обработке выгрузки групп
                    try
                    {
                        // Groups are added to the same export helper. A false result or an
                        // exception skips the save stage.
                        result = await FMainForm.GetGroupsForSaveToFile(export, FCallbackObject, FCancelTokenSource.Token);
                    }
                    catch (Exception ex)
                    {
                        result = false;
                        BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка выгрузки групп в файл: " + ex.Message);
                    }
                }

                ////Сохранение в xml
                if (result)
                {
                    // Cleared so that only the library's success, or the branch without a library,
                    // lets the save run.
                    result = false;

                    Label1.Font = new System.Drawing.Font(Label1.Font, System.Drawing.FontStyle.Regular);
                    Image1.Image = FMainForm.WaitImageList.Images[0];

                    Label2.Font = new System.Drawing.Font(Label2.Font, System.Drawing.FontStyle.Regular);
                    Image2.Image = FMainForm.WaitImageList.Images[0];

                    Label3.Font = new System.Drawing.Font(Label3.Font, System.Drawing.FontStyle.Bold);
                    Image3.Image = FMainForm.WaitImageList.Images[1];

                    ProgressBar.Value = 0;

                    //Если указан путь к внешней dll - выгружаем через нее
                    var parsedTree = "";
                    if (FDllPath != "")
                    {
                        try
                        {
                            var extConfigType = Assembly.LoadFrom(FDllPath).GetTypes().FirstOrDefault(type => type.GetInterfaces().Contains(typeof(IExtConfig)));
                            if (extConfigType == null)
                            {
                                throw new Exception("Ошибка загрузки DLL: не получен тип");
                            }

                            var extConfigImpl = (IExtConfig)Activator.CreateInstance(extConfigType);
                            if (extConfigImpl == null)
                            {
                                throw new Exception("Ошибка загрузки DLL: не создан инстанс");
                            }

                            // The library receives the value of the export XML tree. In both
                            // branches, the text saved afterwards is taken from export.XMLTree,
                            // not from the string the library returns.
                            var exportString = await extConfigImpl.ConfigExport(export.XMLTree.Value, FCallbackObject, FCancelTokenSource.Token);
                            if (exportString == null)
                            {
                                throw new Exception("ConfigExport во внешней DLL вернул null");
                            }

                            // Success is assumed first. When cancellation was requested, the
                            // library's flag is not checked and the export goes on to save.
                            result = true;
                            if (!FCancelTokenSource.IsCancellationRequested && !exportString.Item1)
                            {
                                var additionalInfo = @"Возможно, экспорт не реализован."; // SNMP-Клиент и т.п.
                                // A non-empty message from the library replaces the default hint
                                // that export may not be implemented.
                                if (exportString.Item2 != "") additionalInfo = exportString.Item2;

                                MessageBox.Show(@"Ошибка обработки файла конфигурации." + Environment.NewLine + additionalInfo, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                result = false;
                                // As in the import failures, FCanClose becomes true before Close
                                // so the form closes without the abort prompt.
                                FCanClose = true;
                                Close();
                                return;
                            }

                            parsedTree = export.XMLTree.ToString();
                        }
                        catch (Exception exc)
                        {
                            // Errors from loading the assembly, finding the type, creating the
                            // instance and ConfigExport are all shown with the library's file
                            // name.
                            MessageBox.Show(@"Ошибка работы библиотеки расширения конфигуртора " + @"""" + Path.GetFileName(FDllPath) + @""""
                                + "." + Environment.NewLine + @"Исключение: """ + exc.Message + @"""", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        // Without a library, the export helper's XML tree is written as it is.
                        parsedTree = export.XMLTree.ToString();
                        result = true;
                    }

                    if (result)
                    {
                        result = false;

                        try
                        {
                            // Parsing the text into an XElement makes malformed text fail here,
                            // before anything is written. Save then writes the element to the path
                            // in FData.
                            var doc = System.Xml.Linq.XElement.Parse(parsedTree);
                            doc.Save(FData);
                            result = true;
                        }
                        catch (Exception ex)
                        {
                            // A save failure is only logged. With result false, no success
                            // message appears.
                            BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка при сохранении в файл: " + ex.Message);
                        }
                    }
                }

                Label3.Font = new System.Drawing.Font(Label2.Font, System.Drawing.FontStyle.Regular);
                Image3.Image = FMainForm.WaitImageList.Images[0];
                ProgressBar.Value = ProgressBar.Maximum;

                ///////////////////////////////УСПЕШНОЕ ЗАВЕРШЕНИЕ
                FIsAnyChanged = result;
                if (result)
                    MessageBox.Show(@"Выгрузка данных в файл успешна", FMainForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                
            }

            // Reached after every import outcome that did not return early, and after export.
            // Setting FCanClose first lets this Close end ShowDialog without the abort prompt.
            FCanClose = true;
            Close();
        }

        /// <summary>
        /// Полная загрузка конфигурации из словаря (при запуске конфираторв)
        /// </summary>
        /// <param name="APath">Путь на выделенном устройстве</param>
        public void FullSystemImport(string APath)
        {
            //Признак успешности заполнения всех списков
            bool listBuildingResult = true;
            // One tuple for each matched top-level device: the device, change list, add list,
            // delete list, GUO list and ID map, in the order LoadTreeFromFile takes them below.
            var childLists = new List<Tuple<TDeviceNodeData, List<TAddOrChangeItem>, List<TAddOrChangeItem>, List<TDeviceNodeData>,
                                                                          List<Tuple<int, bool>>, Dictionary<string, TDeviceNodeData>>>();

            // Each driver entry is compared with every top-level tree node. A node matches when
            // its device has a BSubDevice whose SDN equals the key; for example, key 3 matches a
            // node whose BSubDevice.SDN is 3. Entries with no matching node are ignored, and each
            // matching node gets its own tuple.
            foreach (KeyValuePair<int, string> pair in FAllDriversConfig)
                foreach (TreeNode childNode in FMainForm.TreeView.Nodes)
                {
                    var parentNodeData = (TDeviceNodeData)childNode.Tag;
                    if (parentNodeData != null && pair.Key == parentNodeData.BSubDevice?.SDN)
                    {
                        try
                        {
                            var addingList = new List<TAddOrChangeItem>(); // Список добавляемых
                            var changingList = new List<TAddOrChangeItem>(); // Список изменяемых
                            var deletingList = new List<TDeviceNodeData>(); // Список удаляемых
                            var guoList = new List<Tuple<int, bool>>(); // Список GUO (List<<Номер, Изменение>)

                            var xmlDoc = new XmlDocument(); // Разбор синтаксиса XML документа
                            xmlDoc.XmlResolver = null;
                            // Follows the same parse and collect order as the interactive import,
                            // without progress updates. A parse or format exception moves on to
                            // the next node.
                            xmlDoc.LoadXml(pair.Value);

                            // Составление списков изменяемого, добавляемого и удаляемого
                            CollectChanges(xmlDoc.DocumentElement.ChildNodes, parentNodeData, ref changingList, ref addingList, true);
                            if (FIsDeleteMissed)
                                CollectDeletes(xmlDoc.DocumentElement.ChildNodes, parentNodeData, ref deletingList);
                            // Замена имен и назначений устройств при условии совпадения уникальной комбинации параметров
                            var ids = new Dictionary<string, TDeviceNodeData>(); // Словарь замен назначений
                            CollectIDs(parentNodeData, ref ids);
                            RebuildListsWithIDs(parentNodeData, ref addingList, ref changingList, ref deletingList, ids);
                            //Cписок GUO
                            CollectGUOGroups(xmlDoc.DocumentElement.ChildNodes, ref guoList);

                            childLists.Add(new
                                Tuple<TDeviceNodeData, List<TAddOrChangeItem>, List<TAddOrChangeItem>, List<TDeviceNodeData>, List<Tuple<int, bool>>, Dictionary<string, TDeviceNodeData>>(parentNodeData, changingList, addingList,
                                deletingList, guoList, ids));

                        }
                        catch (Exception)
                        {
                            // A driver whose XML fails to parse or match is left out of
                            // childLists, so it shows no deletions; the flag stays false for
                            // the later drivers, so nothing is loaded and the error is shown.
                            listBuildingResult = false;
                        }
                    }
                }

            // If FAllDriversConfig is empty, no confirmation is shown, result stays true, and the
            // tree is still refreshed below.
            var result = true;
            var renameSameValues = false;

            if (FAllDriversConfig.Count > 0)
            {
                //Создание окна с изменениями
                var deletingCount = 0;
                // The deletions of all drivers are added up to decide whether the preview is
                // shown.
                foreach (var item in childLists)
                {
                    deletingCount += item.Item4.Count;
                }

                var form = new ImportChangeForm();

                form.DeletingTreeView.ImageList = FMainForm.DevIcon16List;

                // Taller than the preview in the single-device import (600 versus 500).
                if (deletingCount > 0)
                    form.Height = 600;
                else
                    form.Height = 160;
                form.DeletingTreeView.Visible = deletingCount > 0;
                form.DeletingLabel.Visible = deletingCount > 0;
                form.MaximizeBox = deletingCount > 0;
                if (deletingCount > 0)
                {
                    form.FormBorderStyle = FormBorderStyle.Sizable;
                }
                else
                {
                    form.FormBorderStyle = FormBorderStyle.FixedSingle;
                }

                if (deletingCount > 0)
                {
                    form.DeletingTreeView.BeginUpdate();

                    try
                    {
                        // When any driver has deletions, every matched driver gets a gray root,
                        // even one with nothing to delete. Pruning only touches nodes below a
                        // root, so such a root stays as an empty entry.
                        foreach (var item in childLists)
                        {
                            var treeNode = new TreeNode(item.Item1.Name, item.Item1.ParsedElement.IconIndex, item.Item1.ParsedElement.IconIndex);
                            treeNode.ForeColor = System.Drawing.Color.DarkGray;
                            form.DeletingTreeView.Nodes.Add(treeNode);
                            FillTreeOfDeletingDevices(treeNode, item.Item1, item.Item4, form.DeletingTreeView);
                            treeNode.ExpandAll();
                        }
                    }
                    finally
                    {
                        form.DeletingTreeView.EndUpdate();
                    }
                }

                result = form.ShowDialog() == DialogResult.Yes;
                renameSameValues = form.RenameCheckBox.Checked;
                form.Dispose();
            }

            // Nothing is loaded when any driver's lists failed to build or the user declined.
            if (listBuildingResult && result)
                foreach (var item in childLists)
                {
                    // Загрузка в GUI
                    try
                    {
                        // Loads run one after another on the calling thread, because .Result
                        // blocks until each task completes. No progress callback is passed, and
                        // the token comes from a source that nothing keeps, so it is never
                        // cancelled. Task exceptions arrive wrapped by .Result and are treated as
                        // failure below.
                        var loadingTask = FMainForm.LoadTreeFromFile(item.Item1, null, new CancellationTokenSource().Token, item.Item2, item.Item3, item.Item4, item.Item5, item.Item6, renameSameValues, true);
                        listBuildingResult &= loadingTask.Result.Item1;
                    }
                    catch
                    {
                        listBuildingResult = false;
                    }

                    // The first failing driver stops the loop after the message. Drivers already
                    // loaded stay loaded.
                    if (!listBuildingResult)
                    {
                        MessageBox.Show(@"Ошибка получения конфигурации при запуске конфигуратора. Обратитесь в техническую поддержку.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    }
                }

            //Пользователь отменил загрузку изменений
            if (!result)
            {
                // Only the user's refusal reaches here, and in that case the tree is not
                // refreshed.
                MessageBox.Show(@"Внимание! При отмене получения данных возможна неверная работа оборудования." + Environment.NewLine + Environment.NewLine
                    + @"Рекомендуется повторно открыть конфигуратор.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Cохранение изменений в дерево
            FMainForm.UpdateAllTree(APath);

            //Хотя бы один драйвер не загрузился, оборудования не появится в дереве, можно пробовать перезагрузку
            if (!listBuildingResult)
                MessageBox.Show(@"Ошибка получения конфигурации при запуске конфигуратора. Обратитесь в техническую поддержку.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Cоставление списков изменяемого, добавляемого и удаляемого
        /// </summary>
        /// <param name="AXmlNodeList">Список с XML данными</param>
        /// <param name="AParentDevice">Устройство в котором производим поиск</param>
        /// <param name="AChangingList">Список устройств на изменение</param>
        /// <param name="AAddingList">Список устройств на добавление</param>
        /// <param name="AIsNativeDevice">Признак родительского устройства из дерева</param>
        /// <param name="AJustNowAddedParent">Родительское устройство, вновь добавляемое</param>
        private void CollectChanges(XmlNodeList AXmlNodeList, TDeviceNodeData AParentDevice,
                                    ref List<TAddOrChangeItem> AChangingList, ref List<TAddOrChangeItem> AAddingList, bool AIsNativeDevice,
                                    TAddOrChangeItem AJustNowAddedParent = null)
        {
            // Только для оборудования из списка Native - собираем изменения параметров
            if (AIsNativeDevice)
            {
                // Only the top-level call scans for params or groups. Nested existing devices get
                // their change item from the DevType and Address match below, and new ones carry
                // their own XML node, so neither needs this scan.
                for (int i = 0; i < AXmlNodeList.Count; i++)
                {
                    if (AXmlNodeList[i].Name.ToLower() == @"params" || AXmlNodeList[i].Name.ToLower() == @"groups")
                    {
                        // Records one item for the parent device with the element that holds the
                        // list, which is the parent device's own XML. The break keeps it to one
                        // item even when both params and groups are present.
                        AChangingList.Add(new TAddOrChangeItem(AParentDevice, null, AXmlNodeList[i].ParentNode));
                        break;
                    }
                }
            }

            // Names are compared in lower case, so Node and NODE count as node. Other children are
            // skipped.
            for (int i = 0; i < AXmlNodeList.Count; i++)
                // Поиск вложенных устройств
                if (AXmlNodeList[i].Name.ToLower() == @"node")
                {
                    // A node under a device that is itself being added. The item is linked to that
                    // pending parent item, and recursing with no device collects all of its
                    // descendants as additions too.
                    if (AParentDevice == null) // Добавляемый у добавляемого
                    {
                        var changeItem = new TAddOrChangeItem(null, AJustNowAddedParent, AXmlNodeList[i]);
                        AAddingList.Add(changeItem);
                        CollectChanges(AXmlNodeList[i].ChildNodes, null, ref AChangingList, ref AAddingList, false,
                            changeItem);
                    }
                    else if (AParentDevice.Count == 0) // Добавляемый у невложенного
                    {
                        // An existing device with no children cannot match anything, so every node
                        // under it is an addition attached to that device.
                        TAddOrChangeItem changeItem = new TAddOrChangeItem(AParentDevice, null, AXmlNodeList[i]);
                        AAddingList.Add(changeItem);
                        CollectChanges(AXmlNodeList[i].ChildNodes, null, ref AChangingList, ref AAddingList, false,
                            changeItem);
                    }
                    else
                    {
                        // Otherwise the node is compared with the existing children by its DevType
                        // and Address attributes, parsed as integers. For example, DevType="12"
                        // Address="4" matches the child whose DevType is 12 and Addr is 4.
                        var found = false;
                        for (int j = 0; j < AParentDevice.Count; j++) // Поиск в уже заведенном
                        {
                            // A node that lacks either attribute never matches and becomes an
                            // addition. A value that is not an integer makes int.Parse throw, and
                            // the callers catch that as a load failure.
                            if (AXmlNodeList[i].Attributes != null && AXmlNodeList[i].Attributes[@"DevType"] != null &&
                                AXmlNodeList[i].Attributes[@"Address"] != null &&
                                int.Parse(AXmlNodeList[i].Attributes[@"DevType"].Value) == AParentDevice[j].DevType &&
                                int.Parse(AXmlNodeList[i].Attributes[@"Address"].Value) == AParentDevice[j].Addr)
                            {
                                // A match becomes a change item for that child, and the node's
                                // children are compared with the child's children by the same
                                // rules. The search stops at the first match, but two XML nodes
                                // with the same DevType and Address each match the same device.
                                AChangingList.Add(new TAddOrChangeItem(AParentDevice[j], null, AXmlNodeList[i]));
                                CollectChanges(AXmlNodeList[i].ChildNodes, AParentDevice[j], ref AChangingList,
                                    ref AAddingList, false);
                                found = true;
                            }

                            if (found)
                                break;
                        }

                        if (!found)
                        {
                            // No existing child matched, so the node is an addition under
                            // AParentDevice and its whole subtree is added with it.
                            TAddOrChangeItem changeItem = new TAddOrChangeItem(AParentDevice, null, AXmlNodeList[i]);
                            AAddingList.Add(changeItem);
                            CollectChanges(AXmlNodeList[i].ChildNodes, null, ref AChangingList, ref AAddingList, false,
                                changeItem);
                        }
                    }
                }
        }

        /// <summary>
        /// Составление списка удаляемого
        /// </summary>
        /// <param name="AXmlNodeList">Список с XML данными</param>
        /// <param name="AParentDevice">Устройство в котором производим поиск</param>
        /// <param name="ADeletingList">Список устройств на удаление</param>
        private void CollectDeletes(XmlNodeList AXmlNodeList, TDeviceNodeData AParentDevice, ref List<TDeviceNodeData> ADeletingList)
        {
            // Checks each existing child of AParentDevice, which must not be null, for a node
            // element that stands for it. Children are recursed into before their parent is added,
            // so a device lands in the list after its descendants.
            for (int i = 0; i < AParentDevice.Count; i++)
            {
                var found = false;

                // Если нет ни одного устройства, значит все могут добавится данные из конфигурации устройства
                if (AXmlNodeList == null || AXmlNodeList.Count == 0)
                {
                    // With no XML to compare against, nothing below can match. Recursing with null
                    // visits the whole subtree and collects every device that is not a default
                    // node.
                    CollectDeletes(null, AParentDevice[i], ref ADeletingList);
                }
                else
                {
                    // Поиск среди уже имеющихся в конфигураторе сходных с присланными
                    for (int j = 0; j < AXmlNodeList.Count; j++)
                    {
                        // Only node elements take part. Once found is set the remaining entries
                        // are skipped, so the first match wins.
                        if (AXmlNodeList[j].Name.ToLower() == @"node")
                            if (!found)
                            {
                                if (AXmlNodeList[j].Attributes != null && AXmlNodeList[j].Attributes[@"DevType"] != null &&
                                    AXmlNodeList[j].Attributes[@"Address"] != null)
                                {
                                    // A device with DevType 12 and Addr 4 is kept only if some
                                    // node has DevType="12" and Address="4". Values that are not
                                    // integers throw from int.Parse.
                                    found = int.Parse(AXmlNodeList[j].Attributes[@"DevType"].Value) == AParentDevice[i].DevType && int.Parse(AXmlNodeList[j].Attributes[@"Address"].Value) == AParentDevice[i].Addr;
                                }

                                if (found)
                                {
                                    CollectDeletes(AXmlNodeList[j].ChildNodes, AParentDevice[i], ref ADeletingList);
                                }
                            }
                    }

                    // Если не нашли, то продолжаем с вложенными
                    if (!found)
                    {
                        // The descendants of an unmatched device are compared with nothing, so all
                        // of them are collected too.
                        CollectDeletes(null, AParentDevice[i], ref ADeletingList);
                    }
                }

                // Если не нашли, то добавляем в список на удаление
                if (!found && !AParentDevice[i].ParsedElement.IsDefaultNode)
                {
                    // A device whose parsed element is a default node is never listed for
                    // deletion, though its descendants can be.
                    ADeletingList.Add(AParentDevice[i]);
                }
            }
        }

        /// <summary>
        /// Составление списка групп управления оборудованием
        /// </summary>
        /// <param name="AXmlNodeList">Список с XML данными</param>
        /// <param name="AGUOList">Список GUO</param>
        private void CollectGUOGroups(XmlNodeList AXmlNodeList, ref List<Tuple<int, bool>> AGUOList)
        {
            // Reads guogroup children of guogroups elements in the given list, with names matched
            // in lower case. A guogroup without Addr is skipped.
            for (int i = 0; i < AXmlNodeList.Count; i++)
            {
                if (AXmlNodeList[i].Name.ToLower() == @"guogroups")
                {
                    for (int j = 0; j < AXmlNodeList[i].ChildNodes.Count; j++)
                    {
                        if (AXmlNodeList[i].ChildNodes[j].Name.ToLower() == @"guogroup")
                            if (AXmlNodeList[i].ChildNodes[j].Attributes != null && AXmlNodeList[i].ChildNodes[j].Attributes[@"Addr"] != null)
                            {
                                var canModify = false;
                                if (AXmlNodeList[i].ChildNodes[j].Attributes[@"CanModify"] != null)
                                {
                                    // bool.Parse accepts true or false in any letter case and
                                    // throws on anything else. Without the attribute, the group is
                                    // not modifiable.
                                    canModify = bool.Parse(AXmlNodeList[i].ChildNodes[j].Attributes[@"CanModify"].Value);
                                }

                                // For example, a guogroup with Addr="7" and CanModify="true" gives
                                // (7, true). An Addr that is not an integer throws from int.Parse.
                                AGUOList.Add(new Tuple<int, bool>(int.Parse(AXmlNodeList[i].ChildNodes[j].Attributes[@"Addr"].Value), canModify));
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Замена изменений данных при совпадении назначения устройства
        /// </summary>
        /// <param name="AParentDevice">Список устройство в котором производить поиск</param>
        /// <param name="AAddingList">Список устройств на добавление</param>
        /// <param name="AChangingList">Список устройств на изменение</param>
        /// <param name="ADeletingList">Список устройств на удаление</param>
        /// <param name="AIDs">Словарь для замены IDs</param>
        private void RebuildListsWithIDs(TDeviceNodeData AParentDevice, ref List<TAddOrChangeItem> AAddingList, ref List<TAddOrChangeItem> AChangingList,
                                        ref List<TDeviceNodeData> ADeletingList, Dictionary<string, TDeviceNodeData> AIDs)
        {
            // With no IDs in the current subtree nothing can match, so the lists stay as built.
            if (AIDs.Count == 0)
                return;

            //Если устройство добавляется, но по ID его не обновляем, а ищем всё равно среди удаляемых
            //Добавим, наоборот, по ID восстановление важно
            for (int i = AAddingList.Count - 1; i >= 0; i--)
            {
                // The adding list is walked from the end, so removing the current item does not
                // shift entries still to be visited.
                TAddOrChangeItem element = AAddingList[i];
                // An empty ID, or one not found in the current subtree, leaves the item as an
                // addition.
                var id = element.GetID();
                if (id != "" && AIDs.ContainsKey(id))
                {
                    var existingDevice = AIDs[id];
                    //Если найдено удаляемое устройство по данному ID - перемещаем в группу изменений
                    if (ADeletingList.Contains(existingDevice))
                    {
                        // An addition whose ID belongs to a device about to be deleted is treated
                        // as that device being kept and changed. It leaves both lists and becomes
                        // a change item. If the device with that ID is not being deleted, the
                        // addition stays.
                        AAddingList.Remove(element);
                        ADeletingList.Remove(existingDevice);
                        if (element.DeviceNodeData != null)
                        {
                            // For an item added under an existing device, that device is passed to
                            // ChangeParent, and the item is then pointed at the device found by
                            // ID.
                            element.ChangeParent(element.DeviceNodeData);
                            element.DeviceNodeData = existingDevice;
                        }
                        else if (element.ParentJustNowAddedNode != null)
                        {
                            // For an item under a pending addition, only the target device is
                            // replaced.
                            element.DeviceNodeData = existingDevice;
                        }
                        AChangingList.Add(element);
                    }
                }
            }
        }

        /// <summary>
        /// Заполнение ID для последующего поиска по ним
        /// </summary>
        /// <param name="ADevice">Устройство, в котором обходим дерево</param>
        /// <param name="IDs">Список ID</param>
        private void CollectIDs(TDeviceNodeData ADevice, ref Dictionary<string, TDeviceNodeData> AIDs)
        {
            // Visits a device before its children. A later device with the same ID value replaces
            // the earlier entry. Devices with no ID parameter, or an empty one, are left out.
            var paramID = ADevice.GetParamByID("ID");
            if (paramID != null && paramID.Value != "")
                AIDs[paramID.Value] = ADevice;

            foreach (TDeviceNodeData childDevice in ADevice)
            {
                CollectIDs(childDevice, ref AIDs);
            }
        }

        /// <summary>
        /// Проверка на удаляемое устройство
        /// </summary>
        /// <param name="ADeviceNode">Текущее устройство</param>
        /// <param name="ADeletingList">Список на удаление</param>
        /// <returns>Наличие в списке</returns>
        private bool IsDeletingDevice(TDeviceNodeData ADeviceNode, List<TDeviceNodeData> ADeletingList)
        {
            // A linear scan comparing with ==. It runs once per device while the preview is built,
            // so the cost grows with subtree size times list length.
            foreach (TDeviceNodeData deletingNode in ADeletingList)
                if (deletingNode == ADeviceNode)
                    return true;
            return false;
        }

        /// <summary>
        /// Заполнение дерева на удаление
        /// </summary>
        /// <param name="ATreeNode">Текущий узел дерева</param>
        /// <param name="ADeviceNode">Текущее устройство</param>
        /// <param name="ADeletingList">Список на удаление</param>
        /// <param name="ATreeView">Дерево</param>
        private void FillTreeOfDeletingDevices(TreeNode ATreeNode, TDeviceNodeData ADeviceNode, List<TDeviceNodeData> ADeletingList, TreeView ATreeView)
        {
            // Receives the first device marked for deletion in depth-first order, which
            // ClearUndeletingDevices then selects in the preview.
            TreeNode firstDeleting = null;

            // Works in two passes: copy the whole subtree and tag every deleting node and its
            // ancestors, then drop the untagged branches. The pruning relies entirely on the tags
            // set by the first pass.
            FillFullTree(ATreeNode, ADeviceNode, ADeletingList, ref firstDeleting);
            ClearUndeletingDevices(ATreeNode, firstDeleting, ATreeView);
        }

        /// <summary>
        /// Заполняем дерево удаляемых устройств
        /// </summary>
        /// <param name="ATreeNode">Текущий узел дерева</param>
        /// <param name="ADeviceNode">Текущее устройство</param>
        /// <param name="ADeletingList">Список на удаление</param>
        /// <param name="ASelectedNode">Первый узел на удаление</param>
        private void FillFullTree(TreeNode ATreeNode, TDeviceNodeData ADeviceNode, List<TDeviceNodeData> ADeletingList, ref TreeNode ASelectedNode)
        {
            foreach (TDeviceNodeData childDevice in ADeviceNode)
            {
                // Every child device gets a node, whether it is being deleted or not. Untagged
                // nodes are removed later.
                TreeNode treeNode = new TreeNode() { Text = childDevice.Name };
                // Если устройство на удаление, то помечаем бордовым
                if (IsDeletingDevice(childDevice, ADeletingList))
                {
                    treeNode.ForeColor = System.Drawing.Color.Maroon;
                    // A Tag of 1 means keep. It is set on the deleting node and, by the walk
                    // below, on every ancestor up to and including the top-level preview node.
                    treeNode.Tag = 1;
                    // Заполняем все родительские узлы для того, чтобы лиш не содержащиеся данные, потом можно было безопасно удалить
                    var ancestor = ATreeNode;
                    // The walk works because each node is added to its parent before its own
                    // children are built, so the Parent links from ATreeNode upward are already
                    // set.
                    while (ancestor != null)
                    {
                        ancestor.Tag = 1;
                        ancestor = ancestor.Parent;
                    }
                    // Only the first deleting node in depth-first order is recorded.
                    if (ASelectedNode == null)
                    {
                        ASelectedNode = treeNode;
                    }
                }
                else
                {
                    treeNode.ForeColor = System.Drawing.Color.DarkGray;
                }

                // The icon comes from the preview tree's image list by the device's IconIndex,
                // with the same index whether or not the node is selected.
                treeNode.ImageIndex = childDevice.ParsedElement.IconIndex;
                treeNode.SelectedImageIndex = treeNode.ImageIndex;

                ATreeNode.Nodes.Add(treeNode);
                FillFullTree(treeNode, childDevice, ADeletingList, ref ASelectedNode);
            }
        }

        /// <summary>
        /// Очистка устройств не на удаление
        /// </summary>
        /// <param name="ATreeNode">Текущий узел дерева</param>
        /// <param name="ASelectedNode">Узел, выделяемый в дереве</param>
        /// <param name="ATreeView">Дерево</param>
        private void ClearUndeletingDevices(TreeNode ATreeNode, TreeNode ASelectedNode, TreeView ATreeView)
        {
            // Goes backward because Remove shifts later siblings. A child without a tag has no
            // deleting device below it and is removed together with its branch.
            for (var i = ATreeNode.Nodes.Count - 1; i >= 0; i--)
            {
                var treeNode = ATreeNode.Nodes[i];
                // Удаляем устройства не на удаление
                if (treeNode.Tag == null)
                {
                    treeNode.Remove();
                }
                else
                {
                    // Tagged nodes stay, and their children are pruned in turn. Kept nodes that
                    // are not being deleted remain dark gray as context for the maroon ones.
                    ClearUndeletingDevices(treeNode, ASelectedNode, ATreeView);

                    if (treeNode == ASelectedNode)
                    {
                        // Makes the first deleting node the preview's selected node.
                        ATreeView.SelectedNode = treeNode;
                    }
                }
            }
        }

        #region cancel by cross

        /// <summary>
        /// Крестик в правом верхнем углу формы
        /// </summary>
        private void TImportWaitForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Every close during the work comes here: the Cancel button, the Esc key through
            // CancelButton, and the title bar cross. No is the default answer. Yes cancels the
            // token and lets the form close, and No keeps it open.
            if (!FCanClose)
            {
                if (MessageBox.Show(@"Прервать операцию?", FMainForm.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    // Only code that receives or checks this token sees the cancellation. The
                    // close itself goes ahead.
                    FCancelTokenSource.Cancel();
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Отмена
        /// </summary>
        private void AllCancelButton_Click(object sender, EventArgs e)
        {
            // Goes through FormClosing like any other close, so the same confirmation applies
            // while FCanClose is false.
            Close();
        }

        #endregion

        #region designer

        /// <summary>
        /// InitializeComponent never assigns it, so Dispose finds it null and only the base
        /// disposal runs.
        /// </summary>
        private IContainer components = null;
        private Label Label1;
        private Button AllCancelButton;
        private Label Label2;
        /// <summary>
        /// Public, unlike the other controls. The Shown handler sets values between 0 and Maximum,
        /// which keeps its default because InitializeComponent does not set one.
        /// </summary>
        public System.Windows.Forms.ProgressBar ProgressBar;
        private PictureBox Image1;
        private PictureBox Image2;
        private PictureBox Image3;
        private Label Label3;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places the controls and wires FormClosing and Shown. The Shown subscription
        /// is what starts the import or export once ShowDialog displays the form.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(TImportWaitForm));
            Label1 = new Label();
            AllCancelButton = new Button();
            Label2 = new Label();
            ProgressBar = new System.Windows.Forms.ProgressBar();
            Image2 = new PictureBox();
            Image1 = new PictureBox();
            Image3 = new PictureBox();
            Label3 = new Label();
            ((ISupportInitialize)Image2).BeginInit();
            ((ISupportInitialize)Image1).BeginInit();
            ((ISupportInitialize)Image3).BeginInit();
            SuspendLayout();
            // 
            // Label1
            // 
            Label1.AutoSize = true;
            Label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 204);
            Label1.Location = new System.Drawing.Point(45, 24);
            Label1.Name = "Label1";
            Label1.Size = new System.Drawing.Size(244, 13);
            Label1.TabIndex = 0;
            Label1.Text = @"Разбор данных из файла конфигурации";
            // 
            // AllCancelButton
            // 
            AllCancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            AllCancelButton.DialogResult = DialogResult.Cancel;
            AllCancelButton.Location = new System.Drawing.Point(231, 141);
            AllCancelButton.Name = "AllCancelButton";
            AllCancelButton.Size = new System.Drawing.Size(192, 26);
            AllCancelButton.TabIndex = 2;
            AllCancelButton.Text = @"Отмена";
            AllCancelButton.UseVisualStyleBackColor = true;
            AllCancelButton.Click += new EventHandler(AllCancelButton_Click);
            // 
            // Label2
            // 
            Label2.AutoSize = true;
            Label2.Location = new System.Drawing.Point(45, 49);
            Label2.Name = "Label2";
            Label2.Size = new System.Drawing.Size(143, 13);
            Label2.TabIndex = 3;
            Label2.Text = @"Анализ изменений данных";
            // 
            // ProgressBar
            // 
            ProgressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            ProgressBar.Location = new System.Drawing.Point(24, 105);
            ProgressBar.Name = "ProgressBar";
            ProgressBar.Size = new System.Drawing.Size(399, 20);
            ProgressBar.TabIndex = 4;
            // 
            // Image2
            // 
            Image2.Location = new System.Drawing.Point(24, 47);
            Image2.Name = "Image2";
            Image2.Size = new System.Drawing.Size(18, 17);
            Image2.TabIndex = 6;
            Image2.TabStop = false;
            // 
            // Image1
            // 
            Image1.Image = (System.Drawing.Image)resources.GetObject("Image1.Image");
            Image1.Location = new System.Drawing.Point(24, 22);
            Image1.Name = "Image1";
            Image1.Size = new System.Drawing.Size(18, 17);
            Image1.TabIndex = 5;
            Image1.TabStop = false;
            // 
            // Image3
            // 
            Image3.Location = new System.Drawing.Point(24, 74);
            Image3.Name = "Image3";
            Image3.Size = new System.Drawing.Size(18, 17);
            Image3.TabIndex = 8;
            Image3.TabStop = false;
            // 
            // Label3
            // 
            Label3.AutoSize = true;
            Label3.Location = new System.Drawing.Point(45, 76);
            Label3.Name = "Label3";
            Label3.Size = new System.Drawing.Size(177, 13);
            Label3.TabIndex = 7;
            Label3.Text = @"Загрузка данных в конфигуратор";
            // 
            // TImportWaitForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = AllCancelButton;
            ClientSize = new System.Drawing.Size(448, 180);
            Controls.Add(Image3);
            Controls.Add(Label3);
            Controls.Add(Image2);
            Controls.Add(Image1);
            Controls.Add(ProgressBar);
            Controls.Add(Label2);
            Controls.Add(AllCancelButton);
            Controls.Add(Label1);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "TImportWaitForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = @"Импорт данных из файла конфигурации";
            FormClosing += new FormClosingEventHandler(TImportWaitForm_FormClosing);
            Shown += new EventHandler(TImportWaitForm_Shown);
            ((ISupportInitialize)Image2).EndInit();
            ((ISupportInitialize)Image1).EndInit();
            ((ISupportInitialize)Image3).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

    }
}
