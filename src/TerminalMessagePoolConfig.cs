using Alsaren.IUS.Common.Network.Transfer;
using System.Collections.Generic;

namespace Alsaren.vCloud.Common.Terminal
{
    public class TerminalMessagePoolConfig : IMessagePoolConfig
    {
        /// <summary>
        /// Whether the MessagePool is enabled
        /// </summary>
        public bool Enabled { get; private set; }

        /// <summary>
        /// Maximum number of a specific type of message allowed in MessagePool
        /// </summary>
        public int MaximumNumberOfMessages { get; private set; }

        /// <summary>
        /// Mapping through both the type name string and the definition
        /// of the non-universal Message
        /// </summary>
        public Dictionary<string, int> CustomMessageCountDictionary { get; }


        /// <summary>
        /// Object model constructor
        /// </summary>
        public TerminalMessagePoolConfig(bool enabled, int maximum, Dictionary<string, int> customMessageCountDictionary)
        {
            Enabled = enabled;
            MaximumNumberOfMessages = maximum;
            // A null dictionary is replaced with an empty one so CustomMessageCountDictionary is
            // never null.
            if (customMessageCountDictionary == null)
            {
                CustomMessageCountDictionary = new Dictionary<string, int>();
            }
            else
            {
                // The caller's dictionary is kept by reference, not copied, so later changes made
                // through either side are seen by both.
                CustomMessageCountDictionary = customMessageCountDictionary;
            }
        }

        /// <summary>
        /// Default Constructor and set Default values
        /// </summary>
        public TerminalMessagePoolConfig()
        {
            // Enabled stays false and MaximumNumberOfMessages stays 0 until the setters are
            // called.
            CustomMessageCountDictionary = new Dictionary<string, int>();
        }


        /// <summary>
        /// Set MessagePool enabled
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            Enabled = enabled;
        }


        /// <summary>
        /// Set the maximum MessagePool number
        /// </summary>
        public void SetMaximumMessageOfEachType(int maximum)
        {
            // No range check is made, so zero or negative values are stored as given.
            MaximumNumberOfMessages = maximum;
        }


        /// <summary>
        /// Add the number of custom message types
        /// </summary>
        public void AddCustomMessageCount(string name, int count)
        {
            // Adding a name that is already present leaves its existing count unchanged, so this
            // cannot overwrite a limit; a null name throws ArgumentNullException from the
            // dictionary.
            if (!CustomMessageCountDictionary.ContainsKey(name))
            {
                CustomMessageCountDictionary.Add(name, count);
            }
        }
    }
}
