/*
 * Shortens BindableProperty registration by taking the property type and the declaring type as
 * generic arguments. It always uses one-way binding and no validation callback, with an optional
 * change callback.
 */
using Microsoft.Maui.Controls;

namespace HandHeldApp.Helpers;

public static class BindablePropertyHelper
{
    public static BindableProperty Create<TPropertyType, TDeclaringType>(string propertyName, TPropertyType defaultValue = default, 
        BindableProperty.BindingPropertyChangedDelegate propertyChanged = null) where TDeclaringType : BindableObject
    {
        return BindableProperty.Create(propertyName, typeof(TPropertyType), typeof(TDeclaringType), defaultValue, BindingMode.OneWay, null, propertyChanged);
    }
}
