/*
 * Builds one HTML technical report from the state a MainViewModel already holds, saves it to the
 * current user's desktop and asks the shell to open it. GenerateFullReport appends the whole
 * document, top to bottom, into a single StringBuilder. It writes the inline CSS with a print
 * stylesheet, a header, eight numbered sections and a signature area, then derives a file name and
 * writes the file. View-model text goes through H for HTML encoding before it enters markup, while
 * numbers the code formats itself are inserted as they are. The class holds no state, so each call
 * reads the view model as it stands and gets a fresh report id and timestamp.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using iCleaner.Models;
using iCleaner.ViewModels;
using Microsoft.Win32;

namespace iCleaner.Services
{
    /// <summary>
    /// Stateless helper, so the report can be generated from anywhere that holds the view model,
    /// with no setup call or shared field to prepare first.
    /// </summary>
    public static class SystemReportService
    {
        /// <summary>
        /// Returns the full path of the written HTML file. A failure to write the file escapes to
        /// the caller, while a failure to open it afterwards does not. The view model and the
        /// sub-objects it dereferences (hardware, NOC overview, speed test, client info, benchmark
        /// and the collections) must be non-null, since members are read from them without checks.
        /// </summary>
        public static string GenerateFullReport(MainViewModel vm)
        {
            // All markup goes into this one builder in document order. Each section's opening div
            // must be matched by the closing AppendLine further down, so new cards are added
            // between them, not after.
            var sb = new StringBuilder();
            // Short aliases for the view-model parts the sections read, taken once up front. The
            // header title below reads the computer name from the hardware object, while the
            // visible header, identification cards and file name use the client-info name.
            var h = vm.HardwareInfo;
            var n = vm.NocOverview;
            var t = vm.NocTraffic;
            var u = vm.SpeedTest;

            // Issue time shown in the header: day first, then month, with a 24-hour clock. It is
            // taken separately from the stamp used in the file name at the end.
            string timestamp = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            // Report id is "LDT-" followed by the first 8 characters of a new GUID in its default
            // hyphenated form, which are hex digits, upper-cased. An example would be
            // "LDT-3F9A0C1B". It is regenerated on every call, so two reports never share an id by
            // design, though uniqueness is only probabilistic.
            string reportId = "LDT-" + Guid.NewGuid().ToString().Substring(0, 8).ToUpper();

            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang='pt-BR'>");
            sb.AppendLine("<head>");
            sb.AppendLine("  <meta charset='UTF-8'>");
            sb.AppendLine("  <meta name='viewport' content='width=device-width, initial-scale=1.0'>");
            // The title is encoded like every other interpolated text, so a computer name holding
            // "&" or "<" cannot break the head markup.
            sb.AppendLine($"  <title>Laudo Técnico de Hardware & Rede — {H(h.ComputerName)}</title>");
            // All styling is inline so the saved file renders the same when opened alone, with no
            // external stylesheet to lose.
            sb.AppendLine("  <style>");
            sb.AppendLine("    * { box-sizing: border-box; margin: 0; padding: 0; font-family: 'Segoe UI', -apple-system, BlinkMacSystemFont, Roboto, Helvetica, Arial, sans-serif; }");
            sb.AppendLine("    body { background-color: #0B0F19; color: #F8FAFC; padding: 24px; font-size: 13px; line-height: 1.5; }");
            sb.AppendLine("    .container { max-width: 1000px; margin: 0 auto; background: #131B2E; border: 1px solid #223055; border-radius: 12px; padding: 32px; box-shadow: 0 10px 25px rgba(0,0,0,0.5); }");
            sb.AppendLine("    .header { display: flex; justify-content: space-between; align-items: center; border-bottom: 2px solid #223055; padding-bottom: 20px; margin-bottom: 24px; }");
            sb.AppendLine("    .logo-box { display: flex; align-items: center; gap: 14px; }");
            sb.AppendLine("    .logo-icon { width: 48px; height: 48px; border-radius: 10px; background: linear-gradient(135deg, #0284C7, #2563EB); display: flex; align-items: center; justify-content: center; font-size: 26px; }");
            sb.AppendLine("    .brand-title { font-size: 22px; font-weight: bold; color: #38BDF8; letter-spacing: 0.5px; }");
            sb.AppendLine("    .brand-subtitle { font-size: 12px; color: #94A3B8; }");
            sb.AppendLine("    .report-meta { text-align: right; font-size: 12px; color: #94A3B8; }");
            sb.AppendLine("    .report-badge { display: inline-block; background: #1E293B; border: 1px solid #38BDF8; color: #38BDF8; padding: 4px 10px; border-radius: 6px; font-weight: bold; margin-bottom: 4px; }");
            sb.AppendLine("    .section { margin-bottom: 28px; }");
            sb.AppendLine("    .section-title { font-size: 16px; font-weight: bold; color: #38BDF8; margin-bottom: 12px; display: flex; align-items: center; gap: 8px; border-left: 4px solid #38BDF8; padding-left: 10px; }");
            sb.AppendLine("    .grid-2 { display: grid; grid-template-columns: 1fr 1fr; gap: 14px; }");
            sb.AppendLine("    .grid-3 { display: grid; grid-template-columns: 1fr 1fr 1fr; gap: 14px; }");
            sb.AppendLine("    .grid-4 { display: grid; grid-template-columns: 1fr 1fr 1fr 1fr; gap: 14px; }");
            sb.AppendLine("    .card { background: #0F172A; border: 1px solid #1E293B; border-radius: 8px; padding: 14px; }");
            sb.AppendLine("    .card-label { font-size: 11px; font-weight: bold; color: #64748B; text-transform: uppercase; margin-bottom: 4px; }");
            sb.AppendLine("    .card-value { font-size: 14px; font-weight: 600; color: #F8FAFC; word-break: break-word; }");
            sb.AppendLine("    .card-value.highlight { color: #38BDF8; }");
            sb.AppendLine("    .card-value.success { color: #10B981; }");
            sb.AppendLine("    .card-value.warning { color: #F59E0B; }");
            sb.AppendLine("    .card-value.danger { color: #EF4444; }");
            sb.AppendLine("    table { width: 100%; border-collapse: collapse; margin-top: 8px; background: #0F172A; border-radius: 8px; overflow: hidden; }");
            sb.AppendLine("    th { background: #1E293B; color: #38BDF8; font-weight: bold; text-align: left; padding: 10px 14px; font-size: 12px; }");
            sb.AppendLine("    td { padding: 10px 14px; border-bottom: 1px solid #1E293B; color: #E2E8F0; font-size: 12px; }");
            sb.AppendLine("    tr:last-child td { border-bottom: none; }");
            sb.AppendLine("    .badge-pill { display: inline-block; padding: 3px 8px; border-radius: 4px; font-size: 11px; font-weight: bold; }");
            sb.AppendLine("    .pill-green { background: #064E3B; color: #34D399; border: 1px solid #059669; }");
            sb.AppendLine("    .pill-amber { background: #78350F; color: #FCD34D; border: 1px solid #D97706; }");
            sb.AppendLine("    .pill-red { background: #7F1D1D; color: #FCA5A5; border: 1px solid #DC2626; }");
            sb.AppendLine("    .conclusion-box { background: #0F172A; border: 1px solid #38BDF8; border-radius: 8px; padding: 18px; margin-top: 14px; }");
            sb.AppendLine("    .signature-area { display: flex; justify-content: space-between; margin-top: 40px; padding-top: 24px; border-top: 1px dashed #334155; }");
            sb.AppendLine("    .sig-line { width: 42%; text-align: center; }");
            sb.AppendLine("    .sig-line-bar { border-bottom: 1px solid #64748B; margin-bottom: 8px; height: 30px; }");
            sb.AppendLine("    .print-bar { margin-bottom: 20px; text-align: right; }");
            sb.AppendLine("    .print-btn { background: #2563EB; color: white; border: none; padding: 10px 20px; font-size: 13px; font-weight: bold; border-radius: 6px; cursor: pointer; transition: 0.2s; }");
            sb.AppendLine("    .print-btn:hover { background: #1D4ED8; }");
            // The print rules switch the dark screen theme to dark text on white and hide the
            // print button, so "Save as PDF" from the browser produces a light, button-free page.
            sb.AppendLine("    @media print {");
            sb.AppendLine("      body { background: white !important; color: black !important; padding: 0 !important; }");
            sb.AppendLine("      .container { border: none !important; box-shadow: none !important; padding: 10px !important; background: white !important; color: black !important; max-width: 100% !important; }");
            sb.AppendLine("      .print-bar { display: none !important; }");
            sb.AppendLine("      .card { background: #F8FAFC !important; border: 1px solid #CBD5E1 !important; }");
            sb.AppendLine("      .card-value { color: #0F172A !important; }");
            sb.AppendLine("      .card-label { color: #475569 !important; }");
            sb.AppendLine("      .section-title { color: #0284C7 !important; border-left-color: #0284C7 !important; }");
            sb.AppendLine("      table { background: white !important; border: 1px solid #CBD5E1 !important; }");
            sb.AppendLine("      th { background: #F1F5F9 !important; color: #0284C7 !important; }");
            sb.AppendLine("      td { border-bottom: 1px solid #E2E8F0 !important; color: #0F172A !important; }");
            sb.AppendLine("      .conclusion-box { background: #F8FAFC !important; border-color: #94A3B8 !important; color: #0F172A !important; }");
            sb.AppendLine("      .signature-area { border-top-color: #94A3B8 !important; }");
            sb.AppendLine("    }");
            sb.AppendLine("  </style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("  <div class='container'>");

            // The button only calls the browser's own print dialog; it is hidden by the print
            // stylesheet above so it never appears on paper.
            sb.AppendLine("    <div class='print-bar'>");
            sb.AppendLine("      <button class='print-btn' onclick='window.print()'>🖨️ Imprimir / Salvar em PDF</button>");
            sb.AppendLine("    </div>");

            // Client details come from a separate object from the hardware data. Company, user and
            // document number appear in the header, the identification grid, the conclusion text
            // and the signature footer.
            var c = vm.ClientInfo;

            sb.AppendLine("    <div class='header'>");
            sb.AppendLine("      <div class='logo-box'>");
            sb.AppendLine("        <div class='logo-icon'>🛡️</div>");
            sb.AppendLine("        <div>");
            // The version string is read from AppVersionService each time. It is not encoded, so
            // it is expected to be plain text.
            sb.AppendLine($"          <div class='brand-title'>iCleaner PRO v{AppVersionService.Version} — Laudo Técnico Oficial</div>");
            sb.AppendLine($"          <div class='brand-subtitle'>{H(c.CompanyName)} • Suporte e Diagnóstico de TI</div>");
            sb.AppendLine("        </div>");
            sb.AppendLine("      </div>");
            sb.AppendLine("      <div class='report-meta'>");
            sb.AppendLine($"        <div class='report-badge'>{reportId}</div>");
            sb.AppendLine($"        <div>Versão: <strong>v{AppVersionService.Version}</strong></div>");
            sb.AppendLine($"        <div>Emissão: <strong>{timestamp}</strong></div>");
            sb.AppendLine($"        <div>Estação: <strong>{H(c.ComputerName)}</strong></div>");
            sb.AppendLine("      </div>");
            sb.AppendLine("    </div>");

            sb.AppendLine("    <div class='section'>");
            sb.AppendLine("      <div class='section-title'>1. Identificação do Equipamento & Empresa / Cliente</div>");
            sb.AppendLine("      <div class='grid-4'>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Nome do Micro / Estação</div><div class='card-value highlight'>{H(c.ComputerName)}</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Responsável / Usuário</div><div class='card-value'>{H(c.UserName)}</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Empresa / Razão Social</div><div class='card-value highlight'>{H(c.CompanyName)}</div></div>");
            // A blank or whitespace-only document number shows the placeholder "Não informado"
            // instead of an empty card.
            string docDisplay = !string.IsNullOrWhiteSpace(c.DocumentNumber) ? c.DocumentNumber : "Não informado";
            sb.AppendLine($"        <div class='card'><div class='card-label'>CNPJ / CPF do Cliente</div><div class='card-value'>{H(docDisplay)}</div></div>");
            sb.AppendLine("      </div>");
            
            sb.AppendLine("      <div class='grid-3' style='margin-top:10px;'>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Sistema Operacional</div><div class='card-value'>{H(h.OsName)} ({H(h.OsArchitecture)})</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Build do Windows</div><div class='card-value'>{H(h.OsBuild)}</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Tempo de Atividade (Uptime)</div><div class='card-value success'>{H(h.SystemUptime)}</div></div>");
            sb.AppendLine("      </div>");
            sb.AppendLine("    </div>");

            sb.AppendLine("    <div class='section'>");
            sb.AppendLine("      <div class='section-title'>2. Processador, Placa-Mãe e Memória RAM</div>");
            sb.AppendLine("      <div class='grid-3'>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Processador (CPU)</div><div class='card-value'>{H(h.CpuName)}</div><div style='font-size:11px;color:#94A3B8;margin-top:4px;'>{H(h.CpuCores)} Núcleos Físicos / {H(h.CpuThreads)} Threads • Temp: {H(h.CpuTemperatureString)}</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Placa-Mãe & BIOS</div><div class='card-value'>{H(h.MotherboardManufacturer)} {H(h.MotherboardModel)}</div><div style='font-size:11px;color:#94A3B8;margin-top:4px;'>BIOS: {H(h.BiosVendor)} {H(h.BiosVersion)} ({H(h.BiosDate)})</div></div>");
            // The "0.#" format keeps at most one decimal and drops a trailing zero: 63.47 prints
            // as "63.5" and 63.0 as "63". The decimal mark follows the current culture.
            sb.AppendLine($"        <div class='card'><div class='card-label'>Memória RAM Total</div><div class='card-value highlight'>{H(h.RamTotal)}</div><div style='font-size:11px;color:#94A3B8;margin-top:4px;'>Uso Atual: {H(h.RamUsed)} ({h.RamUsagePercentage:0.#}%) • Livre: {H(h.RamFree)}</div></div>");
            sb.AppendLine("      </div>");
            
            // The battery row is emitted only on machines that report a battery. The section's
            // closing div below is written either way, so desktop reports still stay well formed.
            if (h.HasBattery)
            {
                sb.AppendLine("      <div class='grid-2' style='margin-top:10px;'>");
                sb.AppendLine($"        <div class='card'><div class='card-label'>Alimentação / Bateria (Notebook)</div><div class='card-value success'>Carga: {H(h.BatteryChargePercent)}% • {H(h.BatteryStatusText)}</div></div>");
                sb.AppendLine($"        <div class='card'><div class='card-label'>Condição da Bateria</div><div class='card-value success'>{H(h.BatteryHealthText)}</div></div>");
                sb.AppendLine("      </div>");
            }
            sb.AppendLine("    </div>");

            sb.AppendLine("    <div class='section'>");
            sb.AppendLine("      <div class='section-title'>3. Integridade e Saúde dos Discos Físicos (S.M.A.R.T. / CrystalDisk)</div>");
            sb.AppendLine("      <table>");
            sb.AppendLine("        <thead>");
            sb.AppendLine("          <tr><th>Dispositivo</th><th>Modelo do Disco</th><th>Tipo</th><th>Capacidade</th><th>Unidade Mapeada</th><th>Temperatura</th><th>Saúde SMART</th></tr>");
            sb.AppendLine("        </thead>");
            sb.AppendLine("        <tbody>");
            
            // With no physical disks the table still gets one row. It spans all seven header
            // columns and says none were reported, so the table never renders with an empty body.
            if (h.PhysicalDisks.Count > 0)
            {
                foreach (var disk in h.PhysicalDisks)
                {
                    // Health colour bands: 90 and above is green, 60 up to below 90 is amber,
                    // anything lower is red. A disk at 95 is green, one at 75 amber and one at 59
                    // red. The boundaries 90 and 60 fall into the better band.
                    string pillClass = disk.HealthPercentage >= 90 ? "pill-green" : (disk.HealthPercentage >= 60 ? "pill-amber" : "pill-red");
                    sb.AppendLine($"          <tr><td><strong>{H(disk.DeviceId)}</strong></td><td>{H(disk.Model)}</td><td>{H(disk.MediaType)}</td><td>{H(disk.SizeFormatted)}</td><td><strong style='color:#38BDF8;'>{H(disk.AssociatedDrives)}</strong></td><td>{H(disk.TemperatureFormatted)}</td><td><span class='badge-pill {pillClass}'>{H(disk.HealthStatus)} [{H(disk.HealthPercentageDisplay)}]</span></td></tr>");
                }
            }
            else
            {
                sb.AppendLine("          <tr><td colspan='7' style='text-align:center;'>Nenhum disco físico reportado via WMI.</td></tr>");
            }
            sb.AppendLine("        </tbody>");
            sb.AppendLine("      </table>");
            sb.AppendLine("    </div>");

            sb.AppendLine("    <div class='section'>");
            sb.AppendLine("      <div class='section-title'>4. Benchmark de Desempenho Local e Armazenamento em Rede</div>");
            sb.AppendLine("      <div class='grid-3'>");
            // "N0" rounds to a whole number with group separators from the current culture, so a
            // score of 12345.6 prints as "12,346" under en-US. RAM and disk throughput use "0.#",
            // for example 1523.04 prints as "1523".
            sb.AppendLine($"        <div class='card'><div class='card-label'>Pontuação CPU Benchmark</div><div class='card-value highlight'>{vm.Benchmark.CpuScore:N0} pts</div><div style='font-size:11px;color:#94A3B8;margin-top:4px;'>Classificação: {H(vm.Benchmark.Rating)}</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Throughput de Memória RAM</div><div class='card-value success'>{vm.Benchmark.RamSpeedMBs:0.#} MB/s</div><div style='font-size:11px;color:#94A3B8;margin-top:4px;'>Taxa de transferência</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Throughput de Discos Locais</div><div class='card-value success'>{vm.Benchmark.DiskSpeedMBs:0.#} MB/s</div><div style='font-size:11px;color:#94A3B8;margin-top:4px;'>Discos: {H(vm.Benchmark.DisksSummary)}</div></div>");
            sb.AppendLine("      </div>");
            
            // The network-drive sub-table appears only when at least one mapped drive exists. With
            // none, section 4 shows just the three benchmark cards.
            if (vm.NetworkDrives.Count > 0)
            {
                sb.AppendLine("      <div style='margin-top:14px;'><strong style='color:#38BDF8;'>Unidades de Rede / Servidores de Arquivos (SMB / NAS):</strong></div>");
                sb.AppendLine("      <table>");
                sb.AppendLine("        <thead><tr><th>Unidade</th><th>Caminho Remoto (Servidor)</th><th>Espaço Livre</th><th>Gravação</th><th>Leitura</th><th>Latência</th><th>Diagnóstico de Link</th></tr></thead>");
                sb.AppendLine("        <tbody>");
                foreach (var drive in vm.NetworkDrives)
                {
                    // DiagnosisColor is inserted inside a single-quoted style attribute.
                    // HtmlEncode also encodes apostrophes, so a stray quote in that value cannot
                    // end the attribute early.
                    sb.AppendLine($"          <tr><td><strong>{H(drive.DriveLetter)}</strong></td><td>{H(drive.RemotePath)}</td><td>{H(drive.FreeFormatted)} / {H(drive.TotalFormatted)}</td><td>{H(drive.WriteSpeedText)}</td><td>{H(drive.ReadSpeedText)}</td><td>{H(drive.LatencyText)}</td><td><strong style='color:{H(drive.DiagnosisColor)};'>{H(drive.LinkDiagnosis)}</strong></td></tr>");
                }
                sb.AppendLine("        </tbody>");
                sb.AppendLine("      </table>");
            }
            sb.AppendLine("    </div>");

            sb.AppendLine("    <div class='section'>");
            sb.AppendLine("      <div class='section-title'>5. NOC — Conectividade, Wi-Fi e Medição de Velocidade (Speedtest)</div>");
            sb.AppendLine("      <div class='grid-4'>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Adaptador Primário</div><div class='card-value'>{H(n.ActiveAdapterName)}</div><div style='font-size:11px;color:#94A3B8;margin-top:2px;'>{H(n.ConnectionType)} ({H(n.LinkSpeed)})</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>IP Local / Gateway</div><div class='card-value highlight'>{H(n.LocalIpv4)}</div><div style='font-size:11px;color:#94A3B8;margin-top:2px;'>Gateway: {H(n.GatewayIpv4)}</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>IP Público (WAN)</div><div class='card-value success'>{H(n.PublicIp)}</div><div style='font-size:11px;color:#94A3B8;margin-top:2px;'>DNS: {H(n.DnsServers)}</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Rede Wi-Fi Conectada</div><div class='card-value'>{H(n.WifiSsid)}</div><div style='font-size:11px;color:#94A3B8;margin-top:2px;'>Sinal: {H(n.WifiSignalDisplay)} • {H(n.WifiFrequencyAndChannel)}</div></div>");
            sb.AppendLine("      </div>");
            
            sb.AppendLine("      <div class='grid-3' style='margin-top:12px;'>");
            // Speed-test values are taken as already formatted display strings from the view
            // model; this method adds no units or rounding of its own.
            sb.AppendLine($"        <div class='card'><div class='card-label'>Speedtest Download</div><div class='card-value highlight' style='font-size:20px;'>{H(u.DownloadDisplay)}</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Speedtest Upload</div><div class='card-value success' style='font-size:20px;'>{H(u.UploadDisplay)}</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Latência & Jitter</div><div class='card-value' style='font-size:16px;'>Ping: {H(u.PingDisplay)} • Jitter: {H(u.JitterDisplay)}</div><div style='font-size:11px;color:#94A3B8;'>{H(u.VerdictBadge)}</div></div>");
            sb.AppendLine("      </div>");
            sb.AppendLine("    </div>");

            sb.AppendLine("    <div class='section'>");
            sb.AppendLine("      <div class='section-title'>6. Auditoria de Limpeza e Manutenções Preventivas do Windows</div>");
            sb.AppendLine("      <div class='grid-4'>");
            // The first three cards read lifetime and schedule text from the view model. The
            // fourth card, about logs, is fixed text and does not change with any state.
            sb.AppendLine($"        <div class='card'><div class='card-label'>Espaço Histórico Liberado</div><div class='card-value highlight'>{H(vm.LifetimeFreedString)}</div><div style='font-size:11px;color:#94A3B8;margin-top:2px;'>Acumulado no iCleaner</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Sessões de Limpeza</div><div class='card-value success'>{H(vm.LifetimeSessions)} executadas</div><div style='font-size:11px;color:#94A3B8;margin-top:2px;'>Banco SQLite local</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Limpeza Automática</div><div class='card-value'>{H(vm.ScheduledCleaningStatusText)}</div><div style='font-size:11px;color:#94A3B8;margin-top:2px;'>Próx: {H(vm.NextScheduledRunDisplay)}</div></div>");
            sb.AppendLine("        <div class='card'><div class='card-label'>Logs para Monitoramento</div><div class='card-value success' style='font-size:12px;'>JSON / CSV Ativos</div><div style='font-size:10px;color:#64748B;margin-top:2px;'>ProgramData\\iCleaner\\logs</div></div>");
            sb.AppendLine("      </div>");
            
            sb.AppendLine("      <div style='margin-top:14px;'><strong style='color:#38BDF8;'>Status por Categoria de Limpeza Abrangida:</strong></div>");
            sb.AppendLine("      <table>");
            sb.AppendLine("        <thead><tr><th>Categoria de Limpeza</th><th>Componentes Abrangidos</th><th>Status no Sistema</th><th>Observação / Diretório</th></tr></thead>");
            sb.AppendLine("        <tbody>");
            // The eight category rows are literal markup; none of their text or badge colours
            // comes from the view model. Changing what a category shows means editing these
            // strings directly.
            sb.AppendLine("          <tr><td><strong>Arquivos Temporários (%TEMP%)</strong></td><td>Cache de instaladores, arquivos .tmp, crash dumps</td><td><span class='badge-pill pill-green'>Executada / Higienizado</span></td><td>Diretório de cache do usuário e Windows</td></tr>");
            sb.AppendLine("          <tr><td><strong>Lixeira do Windows</strong></td><td>Recycle Bin de todas as unidades locais</td><td><span class='badge-pill pill-green'>Esvaziada</span></td><td>Espaço físico recuperado no HD/SSD</td></tr>");
            sb.AppendLine("          <tr><td><strong>Windows Update (SoftwareDistribution)</strong></td><td>Pacotes antigos de atualização baixados</td><td><span class='badge-pill pill-green'>Otimizado</span></td><td>C:\\Windows\\SoftwareDistribution\\Download</td></tr>");
            sb.AppendLine("          <tr><td><strong>Logs de Erros e Relatórios de Falhas</strong></td><td>Windows Error Reporting (WER) e relatórios de falha</td><td><span class='badge-pill pill-green'>Limpos</span></td><td>Liberação de I/O em disco</td></tr>");
            sb.AppendLine("          <tr><td><strong>Caches de Miniaturas e Ícones</strong></td><td>Thumbnails e caches gráficos do Explorer</td><td><span class='badge-pill pill-green'>Higienizado</span></td><td>Reconstrução automática pelo Windows</td></tr>");
            sb.AppendLine("          <tr><td><strong>Navegadores Web</strong></td><td>Google Chrome, Microsoft Edge, Firefox, Brave, Opera</td><td><span class='badge-pill pill-green'>Higienizado</span></td><td>Histórico de cache e cookies obsoletos</td></tr>");
            sb.AppendLine("          <tr><td><strong>Caches de Nuvem</strong></td><td>OneDrive, Google Drive, Dropbox</td><td><span class='badge-pill pill-green'>Verificado</span></td><td>Arquivos temporários de sincronização</td></tr>");
            sb.AppendLine("          <tr><td><strong>Otimização de Memória RAM</strong></td><td>Working sets e liberação de páginas ociosas</td><td><span class='badge-pill pill-green'>Ativa</span></td><td>Trim de memória EmptyWorkingSet nativo</td></tr>");
            sb.AppendLine("        </tbody>");
            sb.AppendLine("      </table>");
            
            // The history table is written only when records exist, so a machine with no recorded
            // sessions shows no empty table.
            if (vm.HistoryRecords.Count > 0)
            {
                sb.AppendLine("      <div style='margin-top:14px;'><strong style='color:#38BDF8;'>Histórico Recente de Sessões de Limpeza Realizadas:</strong></div>");
                sb.AppendLine("      <table>");
                sb.AppendLine("        <thead><tr><th>Data / Hora</th><th>Espaço Liberado</th><th>Itens Removidos</th><th>Duração</th><th>Detalhes da Operação</th></tr></thead>");
                sb.AppendLine("        <tbody>");
                // Take(6) keeps at most the first six records in the collection's own order. Fewer
                // than six records are shown as they are, with no padding rows.
                foreach (var record in vm.HistoryRecords.Take(6))
                {
                    // Item count uses "N0" and duration "0.#" with an "s" suffix, so 1500 items
                    // over 12.34 seconds print as "1,500" and "12.3s" under en-US.
                    sb.AppendLine($"          <tr><td><strong>{H(record.FormattedDate)}</strong></td><td><strong style='color:#10B981;'>{H(record.FormattedBytesFreed)}</strong></td><td>{record.ItemsCount:N0}</td><td>{record.DurationSeconds:0.#}s</td><td>{H(record.DetailsSummary)}</td></tr>");
                }
                sb.AppendLine("        </tbody>");
                sb.AppendLine("      </table>");
            }
            sb.AppendLine("    </div>");

            sb.AppendLine("    <div class='section'>");
            sb.AppendLine("      <div class='section-title'>7. Segurança, Proteção de Ameaças e Manutenção do Windows</div>");
            sb.AppendLine("      <div class='grid-3'>");
            // With threats present, the card shows the count of the DetectedThreats collection in
            // red. Otherwise it shows the fixed all-clear text in green. These strings are built
            // here from a number and literals, which is why they are inserted without H.
            string avStatus = vm.HasThreatsDetected ? $"{vm.DetectedThreats.Count} Ameaças Detectadas" : "Nenhuma ameaça detectada (100% Protegido)";
            string avClass = vm.HasThreatsDetected ? "danger" : "success";
            sb.AppendLine($"        <div class='card'><div class='card-label'>Verificação de Malware</div><div class='card-value {avClass}'>{avStatus}</div></div>");
            sb.AppendLine($"        <div class='card'><div class='card-label'>Inicialização Automática</div><div class='card-value'>{H(vm.AutoStartStatusText)}</div></div>");
            // Only the number of startup entries is reported, not their names.
            sb.AppendLine($"        <div class='card'><div class='card-label'>Apps na Inicialização</div><div class='card-value'>{vm.StartupItems.Count} itens configurados</div></div>");
            sb.AppendLine("      </div>");
            sb.AppendLine("    </div>");

            sb.AppendLine("    <div class='section'>");
            sb.AppendLine("      <div class='section-title'>8. Parecer Técnico & Recomendações</div>");
            sb.AppendLine("      <div class='conclusion-box'>");
            sb.AppendLine("        <p><strong>Diagnóstico Geral do Sistema:</strong></p>");
            // The conclusion paragraph is a fixed sentence with only the client computer and
            // company names filled in; it does not vary with any measured result.
            sb.AppendLine($"        <p style='margin-top:6px; color:#E2E8F0;'>O equipamento <strong>{H(c.ComputerName)}</strong> ({H(c.CompanyName)}) passou por análise completa de integridade de hardware, monitoramento térmico, avaliação de vida útil e saúde S.M.A.R.T. dos discos de armazenamento, auditoria de limpezas, telemetria de conectividade e teste de segurança pelo <strong>iCleaner PRO</strong>.</p>");
            sb.AppendLine("        <p style='margin-top:8px; color:#E2E8F0;'><strong>Recomendações:</strong> Manter a limpeza automática agendada ativa, verificar periodicamente o espaço livre em disco e monitorar a integridade dos discos de rede.</p>");
            sb.AppendLine("      </div>");
            sb.AppendLine("    </div>");

            // Two blank signature lines side by side, one for the technician and one for the
            // client. The client footer is assembled from the client info below.
            sb.AppendLine("    <div class='signature-area'>");
            sb.AppendLine("      <div class='sig-line'>");
            sb.AppendLine("        <div class='sig-line-bar'></div>");
            sb.AppendLine("        <div><strong>Técnico Responsável / Suporte</strong></div>");
            sb.AppendLine("        <div style='font-size:11px;color:#64748B;'>Suporte Técnico Exemplo — suporte.example</div>");
            sb.AppendLine("      </div>");
            sb.AppendLine("      <div class='sig-line'>");
            sb.AppendLine("        <div class='sig-line-bar'></div>");
            sb.AppendLine("        <div><strong>Cliente / Empresa</strong></div>");
            // The document suffix is empty when no number was given, so the footer reads "user •
            // company" with no dangling label. With a number it becomes "user • company •
            // CNPJ/CPF: <number>".
            string cnpjLine = !string.IsNullOrWhiteSpace(c.DocumentNumber) ? " • CNPJ/CPF: " + c.DocumentNumber : "";
            // The suffix is encoded as a whole, so the document number gets the same HTML encoding
            // as the other client fields.
            sb.AppendLine($"        <div style='font-size:11px;color:#64748B;'>{H(c.UserName)} • {H(c.CompanyName)}{H(cnpjLine)}</div>");
            sb.AppendLine("      </div>");
            sb.AppendLine("    </div>");

            // Closing tags mirror the container, body and html opened before the first section;
            // any section added above must be complete before this point.
            sb.AppendLine("  </div>"); // .container
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            // The minute-level stamp, such as 20240315_1430, keeps successive reports from
            // overwriting each other. Two reports made in the same minute for the same computer
            // still share a name, and the second replaces the first. The name uses the client
            // computer name, not the hardware one, with characters a file name cannot hold
            // (separators, a colon) turned into "_", so the file stays in the desktop folder.
            string safeComputerName = string.Join("_", (c.ComputerName ?? "").Split(Path.GetInvalidFileNameChars()));
            string fileName = $"Laudo_Tecnico_iCleanerPRO_{safeComputerName}_{DateTime.Now:yyyyMMdd_HHmm}.html";
            
            // The report is always saved to the current user's desktop folder; there is no way to
            // pass another location.
            string saveDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string fullPath = Path.Combine(saveDir, fileName);
            // WriteAllText creates the file or replaces an existing one with the same name. It
            // writes with UTF-8 to match the meta charset declared in the head. An I/O or
            // permission error here is not caught and reaches the caller.
            File.WriteAllText(fullPath, sb.ToString(), Encoding.UTF8);
            
            try
            {
                // UseShellExecute hands the .html path to the shell, which opens it with whatever
                // program is registered for that type, usually the default browser.
                Process.Start(new ProcessStartInfo { FileName = fullPath, UseShellExecute = true });
            }
            catch { }

            // The path is returned even when opening the file failed, since the file itself was
            // already written successfully.
            return fullPath;
        }

        /// <summary>
        /// Encoder used for every piece of view-model text placed in the markup. It accepts any
        /// object and uses its ToString, so numbers and strings go through the same path.
        /// </summary>
        private static string H(object value)
        {
            // HtmlEncode turns characters such as "<", "&" and quotes into entities. A null value
            // yields null, which string interpolation writes as nothing, so a missing field leaves
            // an empty cell rather than failing.
            return WebUtility.HtmlEncode(value?.ToString());
        }
    }
}
