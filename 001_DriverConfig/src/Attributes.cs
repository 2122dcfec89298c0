/*
 * Supplies the descriptor, marker attributes and type converters that let a property grid show and
 * edit values stored inside the descriptor rather than on a component.
 * TGenericPropertyDescriptor<T> keeps its value in FValue and ignores the component argument,
 * while the attributes carry per-property data such as list items, default index, editor data and
 * icon flags. The list converters read that data through the descriptor's context, record the
 * shown item in SelectedValue, and ShouldSerializeValue later compares that SelectedValue with the
 * DefaultValueAttribute text. For list-typed properties SetValue replaces the list with a one-item
 * list holding the chosen entry, while the dropdown choices still come from the attribute's
 * ValueList.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace DriverConfig
{
	public class TGenericPropertyDescriptor<T> : PropertyDescriptor
	{
    /// <summary>
    /// Holds the property value itself; GetValue and SetValue read and write it whatever component
    /// they are given, so each descriptor instance is the storage for one property.
    /// </summary>
    private T FValue;

    /// <summary>
    /// Icons shown next to the value; TDynamicObject clears and refills this same collection
    /// through ErrorImages on each UI handler call.
    /// </summary>
    private readonly System.Collections.ObjectModel.Collection<System.Drawing.Design.PropertyValueUIItem> FIconCollection
      = new System.Collections.ObjectModel.Collection<System.Drawing.Design.PropertyValueUIItem>();

    public TGenericPropertyDescriptor(string AName, Attribute[] AAttributes) 
      : base(AName, AAttributes)
    {
    }

    public TGenericPropertyDescriptor(string AName, T AValue, Attribute[] AAttributes) 
      : base(AName, AAttributes)
    {
      FValue = AValue;
    }

		public override bool CanResetValue(object AComponent) 
		{
			// Reset is never offered, so the grid's reset command stays unavailable for these
			// properties.
			return false;
		}

		public override Type ComponentType
		{
			// Reports the descriptor's own type as the component type, since no real component
			// holds the value.
			get { return typeof(TGenericPropertyDescriptor<T>); }
		}

		public override bool IsReadOnly
		{
			get
			{
        // Read-only as soon as any ReadOnlyAttribute is present, without checking its flag;
        // TDynamicObject adds it only as ReadOnlyAttribute(true).
        return Array.Exists(AttributeArray, delegate(Attribute Attribute)
				{
					return Attribute is ReadOnlyAttribute;
				});
			}
		}

		public override Type PropertyType
		{
			get { return typeof(T); }
		}

		/// <summary>
		/// A property grid shows a value in bold when this returns true; here that happens when the
		/// current value matches the DefaultValueAttribute text, and never for read-only
		/// properties.
		/// </summary>
		public override bool ShouldSerializeValue(object AComponent)
		{
      string LDefaultValue = "";

      if (this.IsReadOnly)
      {
        return false;
      }

      for (int i = 0; i < Attributes.Count; i++)
      {
        if (Attributes[i].TypeId == typeof(DefaultValueAttribute))
        {
          // Assumes the default value is a string, as it is for every DefaultValueAttribute built
          // in TDynamicObject.AddAnyProperty.
          LDefaultValue = (string)((DefaultValueAttribute)Attributes[i]).Value;
          break;
        }
      }

      if (FValue is List<string>)
      {
        // For lists the shown item comes from the converter's SelectedValue, which ConvertTo or
        // ConvertFrom set on the converter instance that the descriptor's Converter property hands
        // out.
        return (this.Converter as TListTypeConverter).SelectedValue == LDefaultValue;
      }
      else if (FValue is List<TDeviceNodeData>)
      {
        return (this.Converter as TDevListTypeConverter).SelectedValue == LDefaultValue;
      }
      else
      {
        // Example: a bool property holding true gives "true", which matches a default of "true";
        // an empty default never matches.
        return LDefaultValue != "" && FValue.ToString().ToLower() == LDefaultValue;
      }
		}

		public override object GetValue(object AComponent)
		{
			return FValue;
		}

		/// <summary>
		/// Values arrive as the single item picked in the dropdown, so for list types the stored
		/// list ends up holding only that entry. Example: picking B from A, B, C stores [B], and
		/// ConvertTo then falls back to index 0 and shows B.
		/// </summary>
		public override void SetValue(object AComponent, object AValue)
		{
      if (typeof(T) == typeof(List<string>))
      {
        FValue = (T)(object)new List<string>() { (string)AValue };
        return;
      }

      if (typeof(T) == typeof(List<TDeviceNodeData>))
      {
        FValue = (T)(object)new List<TDeviceNodeData>() { ((TDeviceNodeData)AValue) };
        return;
      }

      // Any other type is cast directly, so AValue must already be a T when it reaches this line.
      FValue = (T)AValue;
		}

		public override void ResetValue(object AComponent)
		{
    }

    public ICollection<System.Drawing.Design.PropertyValueUIItem> ErrorImages
    {
      get { return FIconCollection; }
    }
	}

  /// <summary>
  /// Carries the dropdown choices and the index shown first for a List&lt;string&gt; property;
  /// TListTypeConverter reads both from the descriptor's attributes.
  /// </summary>
  public class TValueListAttribute : Attribute
  {
    public List<string> ValueList = new List<string>();
	  public int DefaultIndex;

    public TValueListAttribute()
    {
    }
  }

  /// <summary>
  /// Carries the device choices and the index shown first for a device list property;
  /// TDevListTypeConverter copies both on its first ConvertTo.
  /// </summary>
  public class TValueDevListAttribute : Attribute
  {
    public List<TDeviceNodeData> ValueList = new List<TDeviceNodeData>();
	  public int DefaultIndex;

    public TValueDevListAttribute()
    {
    }
  }

  /// <summary>
  /// Extra editor data: for Calc properties TCalcConverter parses DefaultValue as the integer
  /// LDecimals, for DefName it carries the default name.
  /// </summary>
  public class TEditorTypeAttribute : Attribute
  {
    public TEditorType EditorType;
	  public string DefaultValue;

    public TEditorTypeAttribute()
    {
    }
  }

  //Обязательное свойство у которых не заполнен параметр или возможна другая ошибка
  public class TIconsAttribute : Attribute
  {
    /// <summary>
    /// Set once when the property is created; the required icon appears only while the property is
    /// also writable.
    /// </summary>
    public bool IsRequired;

    /// <summary>
    /// Changed at run time by TDynamicObject.ShowErrorIcon on this same attribute instance, so the
    /// next icon query sees the new value.
    /// </summary>
    public bool IsError;

    public TIconsAttribute()
    {

    }
  }

  /// <summary>
  /// Shows booleans as the texts "Да" and "Нет" and turns grid text back into a bool, where only an
  /// exact "Да" gives true.
  /// </summary>
  class TBooleanTypeConverter : BooleanConverter
  {
    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
    {
      if (!((bool)value))
      {
        return "Нет";
      }
      return "Да";
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
      return ((string)value == "Да"); 
    }
  }

  /// <summary>
  /// Shows a List&lt;string&gt; property as one string and offers the attribute's ValueList as an
  /// exclusive dropdown.
  /// </summary>
  class TListTypeConverter : StringConverter
  {
    /// <summary>
    /// Last shown or picked item, read back by TGenericPropertyDescriptor.ShouldSerializeValue.
    /// </summary>
    public string SelectedValue;

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
		{
      // An already chosen string is shown unchanged.
      if (value is string)
      {
        return value;
      }
      
      List<string> LList = ((List<string>)value);

      for (int i = 0; i < context.PropertyDescriptor.Attributes.Count; i++)
      {
        if (context.PropertyDescriptor.Attributes[i].TypeId == typeof(TValueListAttribute))
        {
          int LDefaultIndex = (context.PropertyDescriptor.Attributes[i] as TValueListAttribute).DefaultIndex;
          // Uses DefaultIndex when it lies inside the list, otherwise the first item, so the list
          // needs at least one element. Example: with [A, B, C] an index of 1 shows B, while 5 or
          // -1 shows A.
          if (LList.Count > LDefaultIndex && LDefaultIndex >= 0)
          {
            this.SelectedValue = LList[LDefaultIndex];
            return LList[LDefaultIndex];
          }
          else
          {
            this.SelectedValue = LList[0];
            return LList[0];
          }
        }
      }

      // Without a TValueListAttribute the first item is shown.
      this.SelectedValue = LList[0];
			return LList[0];
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
      if (value is string)
      {
        // Records the picked text so ShouldSerializeValue compares against the new choice.
        this.SelectedValue = (string)value;
        return value;
      }

      return base.ConvertFrom(context, culture, value);
		}
    
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

    /// <summary>
    /// Exclusive standard values make the cell a dropdown that accepts only the listed items.
    /// </summary>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
    {
      return true;
    }

		public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
      for (int i = 0; i < context.PropertyDescriptor.Attributes.Count; i++)
      {
        if (context.PropertyDescriptor.Attributes[i].TypeId == typeof(TValueListAttribute))
        {
          return new StandardValuesCollection((context.PropertyDescriptor.Attributes[i] as TValueListAttribute).ValueList);
        }  
      }

			// Without the attribute no choices are offered.
			return null;
		}
	}

  /// <summary>
  /// Dropdown converter for device lists: items are shown by Name, and a picked Name is mapped back
  /// to its TDeviceNodeData object.
  /// </summary>
  class TDevListTypeConverter : StringConverter
  {
    public string SelectedValue;

    /// <summary>
    /// Index and device list are copied from TValueDevListAttribute on the first ConvertTo, so
    /// ConvertFrom and GetStandardValues see items only after a value has been shown once.
    /// </summary>
    private int FSelectedIndex;
    private List<TDeviceNodeData> FDevList = new List<TDeviceNodeData>();

    public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
    {
      return true;
    }

    public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
    {
      return true;
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
    {
      // Loads the attribute data only while FDevList is empty; the list taken from the attribute
      // is the full choice list, not the one-item value left by SetValue.
      if (FDevList.Count == 0)
      {
        for (int i = 0; i < context.PropertyDescriptor.Attributes.Count; i++)
        {
          if (context.PropertyDescriptor.Attributes[i].TypeId == typeof(TValueDevListAttribute))
          {
            FDevList = ((TValueDevListAttribute)context.PropertyDescriptor.Attributes[i]).ValueList;
            FSelectedIndex = ((TValueDevListAttribute)context.PropertyDescriptor.Attributes[i]).DefaultIndex;
            break;
          }  
        }
      }

      if (value is TDeviceNodeData)
      {
        return ((TDeviceNodeData)value).Name;
      }

      List<TDeviceNodeData> LList = ((List<TDeviceNodeData>)value);
      // Same index rule as TListTypeConverter: FSelectedIndex when in range, otherwise the first
      // device.
      if (LList.Count > FSelectedIndex && FSelectedIndex >= 0)
      {
        this.SelectedValue = LList[FSelectedIndex].Name;
        return LList[FSelectedIndex].Name;
      }
      else
      {
        this.SelectedValue = LList[0].Name;
        return LList[0].Name;
      }
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
			if (value != null)
			{
				// The first device whose Name equals the picked text is returned, so duplicate
				// names map to the earliest one.
				for (int i = 0; i < FDevList.Count; i++)
				{
					if (FDevList[i].Name == ((string)value))
					{
						this.SelectedValue = ((string)value);
						return FDevList[i];
					}
				}
			}

      // Text that matches no device goes to the base string conversion.
      return base.ConvertFrom(context, culture, value);
    }

    public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
    {
      return new StandardValuesCollection(FDevList);
    }
  }

  class TPassConverter : StringConverter
  {
    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
    {
      // Shows the stored value through the external Decrypt, and ConvertFrom stores edited text
      // through Encrypt, so the descriptor keeps the encrypted form.
      return BastionCommonConst.TEncryptorDecryptor.Decrypt((string)value);
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
      return BastionCommonConst.TEncryptorDecryptor.Encrypt((string)value);
    }
  }

  class TCalcConverter : StringConverter
  {
    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
    {
      // LDecimals stays 0 without a TEditorTypeAttribute or when its DefaultValue is not an
      // integer; with several such attributes the last wins, because the loop does not break.
      // Example: DefaultValue "2" passes 2.
      int LDecimals = 0;
      for (int i = 0; i < context.PropertyDescriptor.Attributes.Count; i++)
      {
        if (context.PropertyDescriptor.Attributes[i].TypeId == typeof(TEditorTypeAttribute))
        {
          int.TryParse(((TEditorTypeAttribute)context.PropertyDescriptor.Attributes[i]).DefaultValue, out LDecimals);
        }  
      }
      return TConst.GetCalculatedStringForCalc((string)value, LDecimals);
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
      // Edited text is kept as typed; only the shown form goes through
      // TConst.GetCalculatedStringForCalc.
      return ((string)value);
    }
  }
}
