/*
 * Property-grid editors that put a "..." button in a cell and act on a click: returning the
 * template's default name, picking a file or folder, or showing a stored password decrypted. Each
 * EditValue hands back the incoming value when nothing is chosen, so the grid sees no change.
 * TSimpleSite and TPropertyValueUIService give the grid services: the site keeps a service under
 * the type it was added as, and the UI service gathers value icons from its registered handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace DriverConfig
{
	/// <summary>
	/// Редактор с кнопкой "..." в ячейке
	/// </summary>
	public abstract class TModalEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			// Modal is what makes the grid draw the "..." button and call EditValue on a click.
			return UITypeEditorEditStyle.Modal;
		}
	}

	/// <summary>
	/// Кнопка "..." у имени: возвращает имя по умолчанию из шаблона
	/// </summary>
	public class TDefaultNameEditor : TModalEditor
	{
		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			// The attribute is read from the descriptor of the edited property; with no context,
			// descriptor or attribute, LAttribute is null and the value is kept.
			TEditorTypeAttribute LAttribute = context?.PropertyDescriptor?.Attributes[typeof(TEditorTypeAttribute)] as TEditorTypeAttribute;
			if ((LAttribute != null) && !string.IsNullOrEmpty(LAttribute.DefaultValue))
			{
				return LAttribute.DefaultValue;
			}
			// An empty DefaultValue counts as having no default, so the click leaves the value as
			// it was.
			return value;
		}
	}

	/// <summary>
	/// Выбор файла
	/// </summary>
	public class TFilePathEditor : TModalEditor
	{
		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			// A null or non-string value opens the dialog with an empty file name.
			using (OpenFileDialog LDialog = new OpenFileDialog { FileName = value as string ?? "" })
			{
				// On Cancel the incoming value object is returned unchanged.
				return LDialog.ShowDialog() == DialogResult.OK ? LDialog.FileName : value;
			}
		}
	}

	/// <summary>
	/// Выбор папки
	/// </summary>
	public class TDirPathEditor : TModalEditor
	{
		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			using (FolderBrowserDialog LDialog = new FolderBrowserDialog { SelectedPath = value as string ?? "" })
			{
				return LDialog.ShowDialog() == DialogResult.OK ? LDialog.SelectedPath : value;
			}
		}
	}

	/// <summary>
	/// Показ пароля: хранится зашифрованным, показывается расшифрованным
	/// </summary>
	public class TShowPassword : TModalEditor
	{
		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			// The text is only shown, and the encrypted value is returned as it came in, so this
			// button never edits the password; a null or empty value shows an empty message.
			MessageBox.Show(BastionCommonConst.TEncryptorDecryptor.Decrypt(value as string ?? ""), "Пароль", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return value;
		}
	}

	/// <summary>
	/// Сайт таблицы свойств, отдающий зарегистрированные сервисы
	/// </summary>
	public class TSimpleSite : ISite
	{
		private readonly Dictionary<Type, object> FServices = new Dictionary<Type, object>();

		public IComponent Component => null;
		public IContainer Container => null;
		public bool DesignMode => false;
		public string Name { get; set; }

		public void AddService<T>(T AService)
		{
			// The key is the generic T, not the object's runtime type, so GetService finds the
			// service only when asked for exactly that type; a second add under the same T
			// replaces the first.
			FServices[typeof(T)] = AService;
		}

		public object GetService(Type serviceType)
		{
			// A type that was never added gives null.
			return FServices.TryGetValue(serviceType, out object LService) ? LService : null;
		}
	}

	/// <summary>
	/// Сервис значков у значений таблицы свойств
	/// </summary>
	public class TPropertyValueUIService : IPropertyValueUIService
	{
		private PropertyValueUIHandler FHandlers;

		public event EventHandler PropertyUIValueItemsChanged;

		public void AddPropertyValueUIHandler(PropertyValueUIHandler newHandler)
		{
			// Handlers are combined into one multicast delegate; removing one that was never added
			// leaves it as it was.
			FHandlers += newHandler;
		}

		public void RemovePropertyValueUIHandler(PropertyValueUIHandler newHandler)
		{
			FHandlers -= newHandler;
		}

		public PropertyValueUIItem[] GetPropertyUIValueItems(ITypeDescriptorContext context, PropertyDescriptor propDesc)
		{
			ArrayList LItems = new ArrayList();
			// Every handler appends to the same list; with no handlers the result is an empty
			// array.
			FHandlers?.Invoke(context, propDesc, LItems);
			// Every item a handler adds must be a PropertyValueUIItem, or the typed ToArray
			// throws.
			return (PropertyValueUIItem[])LItems.ToArray(typeof(PropertyValueUIItem));
		}

		public void NotifyPropertyValueUIItemsChanged()
		{
			// Raised only when a caller asks for it; adding or removing handlers does not raise
			// it.
			PropertyUIValueItemsChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
