using Unity;

namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// <para>Stores a default unity container and a child container created from it</para>
    /// </summary>
    public static class UnityDependencies
    {
        private static readonly IUnityContainer _defaultContainer = new UnityContainer();
        /// <summary>
        /// Registrations made on Current are isolated from Default, while Current still resolves
        /// anything registered on Default.
        /// </summary>
        private static readonly IUnityContainer _currentContainer = _defaultContainer.CreateChildContainer();

        public static IUnityContainer Default
        {
            get
            {
                return _defaultContainer;
            }
        }

        public static IUnityContainer Current
        {
            get
            {
                return _currentContainer;
            }
        }
    }
}
