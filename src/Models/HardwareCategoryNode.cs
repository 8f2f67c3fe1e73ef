using System.Collections.Generic;

namespace iCleaner.Models
{
    /// <summary>
    /// Nó da árvore de componentes: uma categoria (processador, memória...) cujos Children são os
    /// dispositivos, cada um com as propriedades mostradas no painel de detalhes.
    /// </summary>
    public class HardwareCategoryNode
    {
        public string Name { get; set; } = string.Empty;
        public List<HardwareCategoryNode> Children { get; set; } = new();
        public List<KeyValuePair<string, string>> Properties { get; set; } = new();
    }
}
