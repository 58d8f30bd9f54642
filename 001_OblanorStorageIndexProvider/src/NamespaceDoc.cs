namespace Oblanor.Storage.Index.Provider
{
    using System;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// The namespace-level documentation for Oblanor.Storage.Index.Provider
    /// </summary>
    internal class NamespaceDoc
    {
        public NamespaceDoc()
        {
        }
    }
}
