/*
 * Checks HardwareProService: the bottleneck verdict for CPU and GPU name pairs, and the maker
 * links list.
 */
using System;
using iCleaner.Services;
using Xunit;

namespace iCleaner.Tests;

public class HardwareProTests
{
    /// <summary>
    /// A strong CPU with a weak GPU gives a GPU bottleneck, and the reverse gives a processor
    /// bottleneck. A matched pair gives balance. Names not recognised give "analysis unavailable".
    /// The CPU name is echoed unchanged each time.
    /// </summary>
    [Theory]
    [InlineData("Intel(R) Core(TM) i9-13900K", "NVIDIA GeForce GTX 1050 Ti", "Gargalo de Placa de Vídeo")]
    [InlineData("Intel(R) Core(TM) i3-10100F CPU @ 3.60GHz", "NVIDIA GeForce RTX 4090", "Gargalo de Processador")]
    [InlineData("AMD Ryzen 5 5600X 6-Core Processor", "NVIDIA GeForce RTX 3060", "Equilíbrio Excelente")]
    [InlineData("Processador Genérico", "Adaptador de Vídeo Básico", "Análise Indisponível")]
    public void Bottleneck_ComparesTheTiersOfCpuAndGpu(string cpu, string gpu, string verdict)
    {
        var result = new HardwareProService().AnalyzeBottleneck(cpu, gpu);

        Assert.Equal(verdict, result.BalanceVerdictTitle);
        Assert.Equal(cpu, result.CpuName);
    }

    [Fact]
    public void MakerLinks_AreAbsoluteHttpsAddresses()
    {
        var links = new HardwareProService().GetManufacturerLinks();

        Assert.NotEmpty(links);
        // The URL is passed as the assert message, so a failure names the offending link.
        Assert.All(links, l => Assert.True(Uri.TryCreate(l.Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps, l.Url));
    }
}
