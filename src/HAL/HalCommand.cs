using Rentador.Core;
using System;

namespace Rentador.HAL
{
    /// <summary>
    /// Single command in each <c>HalBranch</c> -> handuled in <c>HalManager</c>
    /// </summary>
    public class HalCommand : IEquatable<HalCommand>, ICloneable
    {
        /// <summary>
        /// Scope of command encapsulation
        /// </summary>
        public HalCommandScope Scope { get; set; }
        /// <summary>
        /// Command name for encapsulated object
        /// </summary>
        public CommandName CommandName { get; set; }
        /// <summary>
        /// Object for which is command
        /// </summary>
        public object Object { get; set; }

        public HalCommand(HalCommandScope scope, CommandName commandName, object @object)
        {
            Scope = scope;
            this.CommandName = commandName;
            this.Object = @object;
        }

        /// <summary>
        /// Gateway-scoped commands compare gateway Ids, so two Gateway instances with the same Id
        /// count as the same command. Other scopes rely on Object.Equals.
        /// </summary>
        public bool Equals(HalCommand other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            if (this.Scope == other.Scope && this.Scope == HalCommandScope.Gateway)
            {
                return this.CommandName == other.CommandName && ((Gateway)Object).Id == ((Gateway)(other.Object)).Id;
            }
            else
            {
                return this.Scope == other.Scope && this.CommandName == other.CommandName && this.Object.Equals(other.Object);
            }
        }
        public override bool Equals(object obj)
        {
            // Only the exact HalCommand type compares equal; subclasses never do.
            return obj != null && obj.GetType().Equals(typeof(HalCommand)) && Equals((HalCommand)obj);
        }

        public override int GetHashCode()
        {
            // Gateway-scoped commands hash the gateway Id, as Equals compares it; other scopes hash
            // the Object itself.
            return HashCode.Combine(Scope, CommandName, Scope == HalCommandScope.Gateway ? ((Gateway)Object).Id : Object);
        }

        public object Clone()
        {
            return new HalCommand(Scope, CommandName, Object);
        }
    }
}
