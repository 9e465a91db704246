using MelnoTec.Mapping.Abstractions;
using MelnoTec.Mapping.Concrete;
using TorroNix.IPC.Mappers;

namespace TorroNix.IPC
{
    /// <summary>
    /// Static class for object mapping
    /// </summary>
    internal static class IPCTypeMapping
    {
        /// <summary>
        /// Mapper used to map objects
        /// </summary>
        public static IMapper Mapper { get; private set; }

        /// <summary>
        /// Configuration for the Mapper
        /// </summary>
        public static ITypeMapper[] Configuration { get; private set; }

        /// <summary>
        /// Initialize the static parts of the class
        /// </summary>
        static IPCTypeMapping()
        {
            // Every mapper the IPC layer needs is registered here once. Adding a mapped type pair
            // means adding its mapper to this list.
            Configuration = new ITypeMapper[]
            {
                new FileDataReturnTypeMapper(),
                new MainFileDataReturnTypeMapper(),
                new KeyValueStrStrArrayToDictionaryTypeMapper(),
                new FileDataToExtActionFileDataTypeMapper(),
                new FileDateToIExtActionFileDataTypeMapper(),
                new MainFileDataToExtActionMainFileDataTypeMapper(),
                new OpenTypeToLinkOpenTypeMapper(),
                new IConnectionNotificationToIPCNotificationMapper(),
                new IConnectionNotificationActionToIPCNotificationActionMapper(),
                new IPCNotificationToConnectionNotificationMapper(),
                new IPCNotificationActionToConnectionNotificationActionMapper(),
                new IPCNotificationToIConnectionNotificationMapper(),
                new IPCNotificationActionToIConnectionNotificationActionMapper()
            };

            // Built in the static constructor, so Mapper is available before the first MapTo call.
            Mapper = new Mapper(Configuration);
        }

        /// <summary>
        /// Maps a source object and returns the results.
        /// If an Exception occurs, the default value is returned instead.
        /// </summary>
        /// <typeparam name="TSource">Type of object to map</typeparam>
        /// <typeparam name="T">Type to return</typeparam>
        /// <param name="obj">Object to map</param>
        /// <returns>Mapped object</returns>
        public static T MapTo<TSource, T>(TSource obj)
        {
            // Any mapping failure is swallowed, so callers must treat default(T) (null for
            // reference types) as a failed mapping.
            try
            {
                return Mapper.Map<TSource, T>(obj);
            }
            catch
            {
                return default(T);
            }
        }
    }
}
