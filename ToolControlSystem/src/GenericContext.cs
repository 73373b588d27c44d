/*
 * Carries a typed value through WCF calls as a message header.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace ToolControlSystem
{
    [DataContract]
    public class GenericContext<T>
    {
        internal static string TypeName;
        internal static string TypeNamespace;

        /// <summary>
        /// Runs once per closed type T, so each T uses a different header namespace and the headers
        /// don't collide.
        /// </summary>
        static GenericContext()
        {
            GenericContext<T>.TypeNamespace = string.Concat("net.clr:", typeof(T).FullName);
            GenericContext<T>.TypeName = "GenericContext";
        }

        public GenericContext(T value)
        {
            this.Value = value;
        }

        public GenericContext() : this(default(T))
        {
        }

        [DataMember]
        public readonly T Value;

        public static GenericContext<T> Current
        {
            get
            {
                try
                {
                    // Returns null outside an operation. A missing header makes GetHeader throw,
                    // and that is also turned into null.
                    return OperationContext.Current?
                        .IncomingMessageHeaders
                        .GetHeader<GenericContext<T>>(TypeName, TypeNamespace);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                // Requires an active OperationContext, since Current is dereferenced without a
                // check. Each assignment adds a header to the outgoing message.
                MessageHeader<GenericContext<T>> header =
                    new MessageHeader<GenericContext<T>>(value);
                OperationContext.Current
                    .OutgoingMessageHeaders
                    .Add(header.GetUntypedHeader(TypeName, TypeNamespace));
            }
        }
    }
}
