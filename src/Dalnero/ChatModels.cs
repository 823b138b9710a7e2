using System.Collections.Generic;

namespace Dalnero {
    /// <summary>One recipe of the vault, as vault.json lists it under "scripts".</summary>
    public class VaultEntry {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>The script's path, relative to the folder that holds vault.json.</summary>
        public string CsharpFile { get; set; }
        public string Status { get; set; }
        public List<string> IntentPhrases { get; set; } = new List<string>();
        public bool ModifiesModel { get; set; }
        /// <summary>"always" holds a model-changing entry for a yes before it runs.</summary>
        public string Gate { get; set; }
        /// <summary>Ids of the entries offered as follow-up chips.</summary>
        public List<string> Suggests { get; set; } = new List<string>();
        public List<VaultParam> Parameters { get; set; } = new List<VaultParam>();
    }

    /// <summary>A value a recipe declares at its top ("string name = "";"), filled from the request.</summary>
    public class VaultParam {
        public string Name { get; set; }
        /// <summary>"string", "int" or "double".</summary>
        public string Type { get; set; }
        public bool Required { get; set; }
        public string Description { get; set; }
    }

    /// <summary>One turn of the conversation sent to the model.</summary>
    public class ChatMessage {
        public string Role { get; set; }
        public string content { get; set; }
        /// <summary>The command id the turn belongs to, so a command that never ran can be dropped.</summary>
        public int Command { get; set; }
        /// <summary>Whether the turn goes to the local model.</summary>
        public bool show { get; set; } = true;
    }

    /// <summary>A workflow saved to the playbook.</summary>
    public class SavedScript {
        public string Name { get; set; }
        public string Title { get; set; }
        public string SavedAt { get; set; }
        public string Code { get; set; }
    }
}
