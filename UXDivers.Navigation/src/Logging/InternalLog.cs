/*
 * Keeps one shared logger factory for the whole process. It starts as the no-op factory, and
 * SetFactory replaces it and rejects null.
 */
using System;

namespace UXDivers.Navigation.Logging
{
    internal static class InternalLog
    {
        private static IInternalLoggerFactory s_factory = new NoOpLoggerFactory();  // static field initialization

        public static void SetFactory(IInternalLoggerFactory factory)  // static method
        {
            s_factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// Each call asks the factory that is current at that moment, so a logger fetched before
        /// SetFactory stays the old factory's logger.
        /// </summary>
        public static IInternalLogger ForContext<T>()
        {
            return s_factory.CreateLogger((typeof(T).FullName)!);
        }

        public static IInternalLogger ForContext(string categoryName)
        {
            return s_factory.CreateLogger(categoryName);
        }
    }
}
