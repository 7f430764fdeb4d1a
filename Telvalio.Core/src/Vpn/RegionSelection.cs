/*
 * Models the user's region choice as a small class hierarchy. Each nested sealed subclass holds
 * only the identifier its kind needs, and callers tell the kinds apart by type.
 */
namespace Telvalio.Core.Vpn
{
    /// <summary>Scelta della regione fatta dall'utente: automatica, continente, paese o server preciso.</summary>
    public abstract class RegionSelection
    {
        protected RegionSelection()
        {
        }

        /// <summary>
        /// One shared instance for the automatic choice, which carries no data.
        /// </summary>
        public static readonly RegionSelection Automatic = new AutomaticSelection();

        public sealed class AutomaticSelection : RegionSelection
        {
        }

        public sealed class Continent : RegionSelection
        {
            /// <summary>
            /// Stored as given, with no check, so a null or empty id is accepted.
            /// </summary>
            public Continent(string id)
            {
                Id = id;
            }

            public string Id { get; }
        }

        public sealed class Country : RegionSelection
        {
            public Country(string code)
            {
                Code = code;
            }

            public string Code { get; }
        }

        public sealed class Server : RegionSelection
        {
            public Server(string optionId)
            {
                OptionId = optionId;
            }

            public string OptionId { get; }
        }
    }
}
