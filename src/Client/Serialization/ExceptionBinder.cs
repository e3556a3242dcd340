/*
 * Limits which types the binary formatter may create when exceptions are read back: types whose
 * name contains "Exception" and that load as Exception subclasses, plus the internal dictionary
 * that backs Exception.Data.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client.Serialization
{
    public class ExceptionBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName.Contains("Exception"))
            {
                try
                {
                    var assembly = Assembly.Load(assemblyName);
                    var type = assembly.GetType(typeName, true);
                    if (typeof(Exception).IsAssignableFrom(type))
                        return type;
                }
                catch (Exception)
                {
                    // If the assembly or type can't be loaded here, the data is bound to
                    // MessagingException instead of failing.
                    return typeof(MessagingException);
                }
            }
            // The dictionary that holds an exception's Data
            if (typeName.StartsWith("System.Collections.ListDictionaryInternal"))
                return typeof(Exception).Assembly.GetType(typeName, true);

            // Every other type is rejected, including a type that loads but isn't an Exception
            // although its name contains "Exception".
            throw new SerializationException(string.Format(Resources.ExceptionSerializer_InvalidType, typeName));
        }
    }
}
