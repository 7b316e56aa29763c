/*
 * Shapes of the funscript JSON read by System.Text.Json: a list of actions, each a position and an
 * absolute time in milliseconds.
 */
using System.Collections.Generic;

namespace FunscriptIntegrationService.Funscript
{
    public class FunscriptAction
    {
        public byte pos { get; set; }
        public long at { get; set; }
    }

    public class FunScriptFile
    {
        public string version { get; set; }
        public bool inverted { get; set; }
        public int range { get; set; }
        public List<FunscriptAction> actions { get; set; }

        /// <summary>
        /// These defaults stand whenever the JSON omits the matching key.
        /// </summary>
        public FunScriptFile()
        {
            inverted = false;
            version = "1.0";
            range = 99;
            actions = new List<FunscriptAction>();
        }
    }
}
