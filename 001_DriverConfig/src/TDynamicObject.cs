/*
 * Presents a runtime-built set of properties to a property grid by implementing
 * ICustomTypeDescriptor over its own PropertyDescriptorCollection. The Add*Property methods all
 * funnel into AddAnyProperty, which packs display name, category, hint, defaults, converters,
 * editors and icon flags into attributes of a TGenericPropertyDescriptor<T> that also stores the
 * value. GetSite supplies a site with a property-value UI service whose handler turns the
 * TIconsAttribute flags into required and error icons, and ShowErrorIcon flips the error flag
 * those icons are read from. Values are read and written by name through the indexer, with the
 * descriptors themselves holding the data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms;

namespace DriverConfig
{
  public class TDynamicObject : ICustomTypeDescriptor
  {
    /// <summary>
    /// Built on the first GetSite call and reused afterwards.
    /// </summary>
    private ISite FSite;

    private readonly ConfigForm FConfigForm;

		/// <summary>
		/// All properties shown for this object; GetProperties returns this same collection, and
		/// each descriptor holds its own value.
		/// </summary>
		private readonly PropertyDescriptorCollection FPropertyDescriptors = new PropertyDescriptorCollection(null);

    public TDynamicObject(ConfigForm AConfigForm)
    {
      this.FConfigForm = AConfigForm;
    }

    /// <summary>
    /// Builds the attribute set for one property and appends a new descriptor; ASelectedListIndex
    /// only matters for list types, and AEditorType picks an editor in the switch below.
    /// </summary>
    private void AddAnyProperty<DataType>(string AID, string AName, DataType AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint, int ASelectedListIndex = 0, TEditorType AEditorType = TEditorType.StandardEditor, bool AIsPass = false)
    {
      //Артибуты
      List<Attribute> LAttributes = new List<Attribute>()
        {
          new DisplayNameAttribute(AName),
          new CategoryAttribute(ACategory),
          new DescriptionAttribute(AHint)
        };

      // PasswordPropertyTextAttribute makes the grid mask the text.
      if (AIsPass)
      {
        //Указываем, что свойство нужно скрывать определенным образом
        LAttributes.Add(new PasswordPropertyTextAttribute(true));
      }

      //Артибуты для иконок
      TIconsAttribute LIconsAttribute = new TIconsAttribute {IsRequired = AIsRequired};
      // IsError starts false; ShowErrorIcon sets it later on this same attribute instance.
      LAttributes.Add(LIconsAttribute); 

      //Если нужно, что бы начальное значение в конфиге отображалось полужирным ShouldSerializeValue и DefaultValue обязательно
      LAttributes.Add(new DefaultValueAttribute(ADefaultValue));

      //Спец. конвертеры типов
      if (typeof(DataType) == typeof(bool))
      {
        // Bool, string list and device list take precedence in this chain, so for those types
        // AIsPass adds no TPassConverter.
        LAttributes.Add(new TypeConverterAttribute(typeof(TBooleanTypeConverter)));  
      }
      else if (typeof(DataType) == typeof(List<string>))
      {
        LAttributes.Add(new TypeConverterAttribute(typeof(TListTypeConverter)));    
    
        TValueListAttribute LValueListAttribute = new TValueListAttribute();
        if (AValue is IEnumerable<string>)
        {
          // The choices are copied into the attribute, so the dropdown keeps every option even
          // after SetValue replaces the stored value with a one-item list.
          LValueListAttribute.ValueList = (AValue as IEnumerable<string>).ToList();
        }
				LValueListAttribute.DefaultIndex = ASelectedListIndex;
        LAttributes.Add(LValueListAttribute);
      }
      else if (typeof(DataType) == typeof(List<TDeviceNodeData>))
      {
        LAttributes.Add(new TypeConverterAttribute(typeof(TDevListTypeConverter)));    
    
        TValueDevListAttribute LValueDevListAttribute = new TValueDevListAttribute();
        if (AValue is IEnumerable<TDeviceNodeData>)
        {
          LValueDevListAttribute.ValueList = (AValue as IEnumerable<TDeviceNodeData>).ToList();
        }
				LValueDevListAttribute.DefaultIndex = ASelectedListIndex;
        LAttributes.Add(LValueDevListAttribute);
				// Reads the first device, so a device list property needs at least one device;
				// this adds a second DefaultValueAttribute, holding that device's Name, besides
				// the one with ADefaultValue.
				LAttributes.Add(new DefaultValueAttribute(LValueDevListAttribute.ValueList[0].Name));
      }
      else if (AIsPass)
      {
        LAttributes.Add(new TypeConverterAttribute(typeof(TPassConverter)));
      }

      //Редакторы свойств
      switch (AEditorType)
      {
				case TEditorType.DefName:
					LAttributes.Add(new EditorAttribute(typeof(TDefaultNameEditor),typeof(UITypeEditor)));
					// The default name travels with the descriptor in a TEditorTypeAttribute next
					// to the DefName editor.
					LAttributes.Add(new TEditorTypeAttribute(){DefaultValue = ADefaultValue});
					break;
        case TEditorType.FilePath:
          LAttributes.Add(new EditorAttribute(typeof(TFilePathEditor),typeof(UITypeEditor)));
          break;
        case TEditorType.DirPath:
          LAttributes.Add(new EditorAttribute(typeof(TDirPathEditor),typeof(UITypeEditor)));
          break;
        case TEditorType.Password:
          LAttributes.Add(new EditorAttribute(typeof(TShowPassword),typeof(UITypeEditor)));
          break;
        case TEditorType.Calc:
          // TCalcConverter reads LDecimals from the DefaultValue of the TEditorTypeAttribute added
          // next, so for Calc properties ADefaultValue doubles as that integer.
          LAttributes.Add(new TypeConverterAttribute(typeof(TCalcConverter))); 
          LAttributes.Add(new TEditorTypeAttribute(){EditorType = AEditorType, DefaultValue = ADefaultValue});
          break;
        default:
          break;
      }

      //Только чтение
      if (AReadOnly)
      {
        LAttributes.Add(new ReadOnlyAttribute(true));
      }

      // AID becomes the descriptor name used by Find in the lookups below, and AValue its stored
      // value.
      FPropertyDescriptors.Add(new TGenericPropertyDescriptor<DataType>(AID, AValue, LAttributes.ToArray()));
    }

    /// <summary>
    /// Plain property with the standard editor and list index 0.
    /// </summary>
    public void AddProperty<DataType>(string AID, string AName, DataType AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint)
    {
      AddAnyProperty<DataType>(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, AIsRequired, AHint);
    }

		public void AddNameProperty(string AID, string AName, string AValue, string ACategory, bool AReadOnly, string ADefaultValue, string AHint)
		{
			// Name properties are always marked required.
			AddAnyProperty<string>(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, true, AHint, 0, TEditorType.DefName);
		}

    /// <summary>
    /// ASelectedListIndex becomes the DefaultIndex that TListTypeConverter shows first when it is
    /// in range.
    /// </summary>
    public void AddListProperty(string AID, string AName, List<string> AValue, string ACategory, bool AReadOnly, string ADefaultValue, string AHint, int ASelectedListIndex)
    {
      AddAnyProperty<List<string>>(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, false, AHint, ASelectedListIndex);
    }

    public void AddDevListProperty(string AID, string AName, List<TDeviceNodeData> AValue, string ACategory, bool AReadOnly, string ADefaultValue, string AHint, int ASelectedListIndex)
    {
      AddAnyProperty<List<TDeviceNodeData>>(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, false, AHint, ASelectedListIndex);
    }

    public void AddFilePathProperty(string AID, string AName, string AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint)
    {
      AddAnyProperty<string>(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, AIsRequired, AHint, 0, TEditorType.FilePath);
    }

    public void AddDirPathProperty(string AID, string AName, string AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint)
    {
      AddAnyProperty<string>(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, AIsRequired, AHint, 0, TEditorType.DirPath);
    }

    public void AddPassProperty(string AID, string AName, string AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint)
    {
      // Passes both TEditorType.Password and AIsPass, so the property is masked, converted with
      // TPassConverter and edited with TShowPassword.
      AddAnyProperty<string>(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, AIsRequired, AHint, 0, TEditorType.Password, true);
    }

    public void AddCalcProperty(string AID, string AName, string AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint)
    {
      AddAnyProperty<string>(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, AIsRequired, AHint, 0, TEditorType.Calc);
    }

    //Вызывается при клике на любую иконку конфига
    private void GenericPropertyValueUIHandler(ITypeDescriptorContext AContext, PropertyDescriptor APropDesc, ArrayList AItemList)
    {
      // Looks up this object's own descriptor by name, so the icon flags read are the ones
      // ShowErrorIcon changed.
      PropertyDescriptor desc = this.FPropertyDescriptors[APropDesc.Name];
      AItemList.Clear();
      // ErrorImages is reached through CastToGenericPropertyDescriptor<T> closed over
      // PropertyType; since PropertyType returns typeof(T), the cast hits the exact
      // TGenericPropertyDescriptor<T>. GetMethod without binding flags finds only public methods,
      // so that method must stay public.
      Collection<PropertyValueUIItem> errorImages = (Collection<PropertyValueUIItem>)typeof(TDynamicObject).GetMethod("CastToGenericPropertyDescriptor").MakeGenericMethod(APropDesc.PropertyType).Invoke(this, new object[] {desc});
      // Cleared on each call so icons do not pile up across repeated queries.
      errorImages.Clear();
      for (int i = 0; i < desc.Attributes.Count; i++)
      {
        if (desc.Attributes[i].TypeId == typeof(TIconsAttribute))
        {
          // The required icon uses image 1 and shows only while the property is writable; the
          // error icon uses image 0. Their tooltip texts are what UIItemClicked compares against.
          if (((TIconsAttribute)desc.Attributes[i]).IsRequired && !desc.IsReadOnly)
          {
            errorImages.Add(new PropertyValueUIItem(this.FConfigForm.ParamImageList.Images[1], new PropertyValueUIItemInvokeHandler(this.UIItemClicked), "Обязательный параметр"));
          }
          if (((TIconsAttribute)desc.Attributes[i]).IsError)
          {
            errorImages.Add(new PropertyValueUIItem(this.FConfigForm.ParamImageList.Images[0], new PropertyValueUIItemInvokeHandler(this.UIItemClicked), "Неверное значение"));
          }
        }
      }
      // The grid receives the current icons through AItemList.
      AItemList.AddRange(errorImages);
    }

    //В GenericPropertyValueUIHandler нужен непосредственный доступ к свойству по-этому 
    //к TGenericPropertyDescriptor можно обращаться только так косвенно
    public ICollection CastToGenericPropertyDescriptor<T>(PropertyDescriptor desc)
    {
      return (ICollection)(desc as TGenericPropertyDescriptor<T>).ErrorImages;
    }

    private void UIItemClicked(ITypeDescriptorContext AContext, PropertyDescriptor APropDesc, PropertyValueUIItem AItem)
    {
      // Icons are told apart by tooltip text, so it must equal the text used in
      // GenericPropertyValueUIHandler.
      if (AItem.ToolTip == "Неверное значение")
      {
        if (MessageBox.Show(
          AItem.ToolTip + "." + Environment.NewLine + "Вернуть значение по умолчанию?",
          Form.ActiveForm.Text, 
          MessageBoxButtons.YesNo, 
          MessageBoxIcon.Question, 
          MessageBoxDefaultButton.Button1) == DialogResult.Yes)
        {
          // On Yes the reset is left to ConfigForm.SetOldValueParam.
          this.FConfigForm.SetOldValueParam();
        }
      }
      else
      {
        MessageBox.Show(AItem.ToolTip + "." + Environment.NewLine + "Не оставляйте незаполненным!", Form.ActiveForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      }
    }

    //Показать/Скрыть иконку сообщения об ошибке
    public void ShowErrorIcon(GridItem AItem, bool AIsShow)
    {
      // Category rows have no PropertyDescriptor and are skipped.
      if (AItem.PropertyDescriptor != null)
      {
        for (int i = 0; i < AItem.PropertyDescriptor.Attributes.Count; i++)
        {
          if (AItem.PropertyDescriptor.Attributes[i].TypeId == typeof(TIconsAttribute))
          {
            ((TIconsAttribute)AItem.PropertyDescriptor.Attributes[i]).IsError = AIsShow;
            // Only the first TIconsAttribute is changed; AddAnyProperty adds exactly one per
            // property.
            break;
          }
        }
      }
      
    }

    public ISite GetSite()
    {
			//Реализация события кнопок в ячейках таблицы
		  if (FSite == null)
		  {
				// The site offers a TPropertyValueUIService with GenericPropertyValueUIHandler
				// registered, so a request for IPropertyValueUIService yields the icon handler.
				TSimpleSite LSite = new TSimpleSite();
				IPropertyValueUIService uiService = new TPropertyValueUIService();
      
        uiService.AddPropertyValueUIHandler(new PropertyValueUIHandler(GenericPropertyValueUIHandler));
				LSite.AddService<IPropertyValueUIService>(uiService);
				FSite = LSite;
			}

      return FSite;
    }

    public void RemoveProperty(string APropertyName)
    {
      // Lookup ignores case, and a missing name throws rather than being ignored.
      PropertyDescriptor desc = this.FPropertyDescriptors.Find(APropertyName, true);
      if (desc != null)
      {
        this.FPropertyDescriptors.Remove(desc);
      }
      else
      {
        throw new Exception("Свойство не найдено");
      }
    }

    public object this[string APropertyName]
    {
      get
      {
        return this.GetPropertyValue(APropertyName);
      }
      set
      {
        this.SetPropertyValue(APropertyName, value);
      }
    }

    private object GetPropertyValue(string APropertyName)
    {
      PropertyDescriptor desc = this.FPropertyDescriptors.Find(APropertyName, true);
      if (desc != null)
      {
        // The component argument is unused by TGenericPropertyDescriptor, so null is passed.
        return desc.GetValue(null);
      }

      // Unknown names give null.
      return null;
    }

    private void SetPropertyValue(string APropertyName, object AValue)
    {
      PropertyDescriptor desc = this.FPropertyDescriptors.Find(APropertyName, true);
      if (desc != null)
      {
        // List-typed values are wrapped into one-element lists by SetValue; unknown names are
        // ignored silently.
        desc.SetValue(null, AValue);
      }  
    }

    public TypeConverter GetConverter()
    {
      // This and the remaining ICustomTypeDescriptor members pass noCustomTypeDesc = true, so
      // TypeDescriptor uses default reflection instead of calling back into this object.
      return TypeDescriptor.GetConverter(this, true);
    }

    public EventDescriptorCollection GetEvents(Attribute[] AAttributes)
    {
      return TypeDescriptor.GetEvents(this, AAttributes, true);
    }

    public EventDescriptorCollection GetEvents()
    {
      return TypeDescriptor.GetEvents(this, true);
    }

    public string GetComponentName()
    {
      return TypeDescriptor.GetComponentName(this, true);
    }

    public object GetPropertyOwner(PropertyDescriptor APropertyDescriptor)
    {
      // Every descriptor is owned by this object.
      return this;
    }

    public AttributeCollection GetAttributes()
    {
      return TypeDescriptor.GetAttributes(this, true);
    }

    public PropertyDescriptorCollection GetProperties(Attribute[] AAttributes)
    {
      // The filter argument is ignored; every added property is returned.
      return this.FPropertyDescriptors;
    }

    public PropertyDescriptorCollection GetProperties()
    {
      return this.GetProperties(new Attribute[]{});
    }

    public object GetEditor(Type AEditorBaseType)
    {
      return TypeDescriptor.GetEditor(this, AEditorBaseType, true);
    }

    public PropertyDescriptor GetDefaultProperty()
    {
      return TypeDescriptor.GetDefaultProperty(this, true);
    }

    public EventDescriptor GetDefaultEvent()
    {
      return TypeDescriptor.GetDefaultEvent(this, true);
    }

    public string GetClassName()
    {
      return TypeDescriptor.GetClassName(this, true);
    }
  }
}
