using System;

namespace iCleaner.Models
{
    /// <summary>
    /// Dados
    /// </summary>
    public class ClientCompanyInfo
    {
        /// <summary>
        /// Machine and user names are captured when the object is created, not when the licence is
        /// checked.
        /// </summary>
        public string ComputerName { get; set; } = Environment.MachineName;
        public string UserName { get; set; } = Environment.UserName;

        /// <summary>
        /// Nome da empresa detentora da licença.
        /// </summary>
        public string CompanyName { get; set; } = "Empresa Modelo Ltda";

        /// <summary>
        /// Documento da empresa detentora da licença.
        /// </summary>
        public string DocumentNumber { get; set; } = string.Empty;

        /// <summary>
        /// Data/Hora em que a máquina cliente foi formalmente ativada.
        /// </summary>
        public DateTime RegisteredAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Versão da aplicação cliente instalada (ex: 1.1.1).
        /// </summary>
        public string InstalledVersion { get; set; } = "1.1.1";

        /// <summary>
        /// Data da última atualização dos dados.
        /// </summary>
        public DateTime? LastUpdatedDate { get; set; } = DateTime.Now;

        /// <summary>
        /// Identificador físico único da placa-mãe / hardware do cliente.
        /// </summary>
        public string HardwareUuid { get; set; } = string.Empty;

        /// <summary>
        /// Chave de licença do cliente.
        /// </summary>
        public string LicenseSerial { get; set; } = string.Empty;

        /// <summary>
        /// Data de expiração da licença contratada.
        /// </summary>
        public DateTime? LicenseExpiresAt { get; set; }

        /// <summary>
        /// Houve registro de chave no cliente.
        /// </summary>
        public bool IsRegistered { get; set; } = false;

        /// <summary>
        /// Data da última verificação da licença.
        /// </summary>
        public DateTime? LastLicenseCheck { get; set; }

        /// <summary>
        /// Resultado da última validação da licença.
        /// </summary>
        public bool LastLicenseAuthorized { get; set; }

        /// <summary>
        /// Última mensagem da validação da licença (ex.: expirada, outro PC).
        /// </summary>
        public string LastLicenseMessage { get; set; } = string.Empty;
    }
}
