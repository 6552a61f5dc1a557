using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace HAUtility.DataDefinition
{
    /// <summary>
    /// Lets a BinaryFormatter build only the types of this namespace, the ones that the messages are made of;
    /// a message that holds any other type is refused.
    /// </summary>
    public class MessageBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Assembly messageAssembly = typeof(MessageBinder).Assembly;
            Type type = messageAssembly.GetType(typeName);
            if (type == null || type.Namespace != typeof(MessageBinder).Namespace
                || new AssemblyName(assemblyName).Name != messageAssembly.GetName().Name)
            {
                throw new SerializationException(string.Format("{0} ({1}) is not a message type", typeName, assemblyName));
            }
            return type;
        }
    }
}
