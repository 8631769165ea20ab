/*
 * Reads a property by name from an object, either through reflection on each call or through a
 * compiled getter cached per type and property name.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using TradeApp.Core.Data;

namespace TradeApp.Core.Utils;

public static class ReflectionUtility
{
    private static readonly DictionaryDual<Type, string, Func<object, object?>> _getters = new();

    public static T? GetPropertyValue<T>(object obj, string propertyName)
    {
        const BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        var value = obj.GetType().GetProperty(propertyName, bindingFlags)?.GetValue(obj);
        // A missing property gives null, and a value of another type makes the cast throw.
        return (T?)value;
    }

    public static Func<object, object?> GetGetterByType(Type objType, string propertyName)
    {
        if (_getters.TryGetValue(objType, propertyName, out var value))
            return value;
        
        var param = Expression.Parameter(typeof(object));
        // The object is cast to objType before the read and the result is boxed to object. An
        // unknown property name makes Expression.Property throw.
        var cast = Expression.Convert(Expression.Property(Expression.Convert(param, objType), propertyName), typeof(object));
        value = Expression.Lambda<Func<object, object?>>(cast, [param]).Compile();
        _getters.Add(objType, propertyName, value);
        
        return value;
    }
}
