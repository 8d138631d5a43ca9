/*
 * Base for named observable objects whose name can also be set. Subclasses supply both accessors,
 * and the trace text is the name followed by the base trace info.
 */
using Utilities.DotNet.Observables;


namespace PelteRa.Models.Common.Naming.Implementation
{
    /// <summary>
    /// Read-write implementation of <see cref="INamedObjectRW"/>
    /// </summary>
    internal abstract class NamedObjectAbstractRW :
        ObservableDisposableObject, INamedObjectRW
    {
        #region INamedObjectRW implementation

        /// <summary>
        /// Read each time TraceInfo is built, so it is evaluated during tracing too.
        /// </summary>
        public abstract string Name { get; set; }
        #endregion


        #region Overrides

        protected override string TraceInfo =>
            "Name: " + Name + ", " + base.TraceInfo;

        #endregion

        #region Construction

        protected NamedObjectAbstractRW()
        {
        }
        #endregion
    }
}
