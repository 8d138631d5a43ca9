/*
 * Base for read-only named observable objects. Subclasses supply Name, and the trace text is the
 * name followed by the base trace info.
 */
using Utilities.DotNet.Observables;


namespace PelteRa.Models.Common.Naming.Implementation
{
    /// <summary>
    /// Read-only implementation of <see cref="INamedObjectRO"/>
    /// </summary>
    internal abstract class NamedObjectAbstractRO :
        ObservableDisposableObject, INamedObjectRO
    {
        #region INamedObjectRO implementation

        /// <summary>
        /// Read each time TraceInfo is built, so it is evaluated during tracing too.
        /// </summary>
        public abstract string Name { get; }
        #endregion


        #region Overrides

        protected override string TraceInfo =>
            "Name: " + Name + ", " + base.TraceInfo;

        #endregion

        #region Construction

        protected NamedObjectAbstractRO()
        {
        }
        #endregion
    }
}
