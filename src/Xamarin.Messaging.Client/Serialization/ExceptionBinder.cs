using System;
using System.Reflection;
using System.Runtime.Serialization;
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
                    return assembly.GetType(typeName, true);
                }
                catch (Exception)
                {
                    return typeof(MessagingException);
                }
            }
            return null;
        }
    }
}
