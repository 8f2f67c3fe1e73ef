using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;

namespace iCleaner.Services;

/// <summary>
/// Teste de estresse CPU + RAM com verificação de bits. Roda em background threads dedicados
/// (não usa ThreadPool). A carga é controlada pelo flag CancellationToken.
///
/// Detalhes técnicos:
/// - CPU: cada thread faz multiplicações FMA + sqrt em loop apertado. Usa todos os núcleos
///   lógicos, menos 1 quando o teste de RAM também está ativo.
/// - RAM: aloca uma fração da memória física livre, escreve um padrão por endereço
///   e verifica ao reler, até o usuário parar.
/// </summary>
public sealed class StressTester
{
    private CancellationTokenSource? _cts;
    private readonly List<Thread> _threads = new();
    private long _memErrors;
    private long _memPasses;

    public bool Running => _cts != null;
    public long MemoryErrors => Interlocked.Read(ref _memErrors);
    public long MemoryPasses => Interlocked.Read(ref _memPasses);
    public long MemoryAllocatedBytes { get; private set; }

    public void Start(bool cpu, bool ram, double ramFraction = 0.6)
    {
        if (Running) return;

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        Interlocked.Exchange(ref _memErrors, 0);
        Interlocked.Exchange(ref _memPasses, 0);
        MemoryAllocatedBytes = 0;

        int cores = Environment.ProcessorCount;
        // On a 4-core machine with both tests on, 3 CPU threads run next to the RAM thread.
        if (cpu && ram && cores > 1) cores--; // deixa um núcleo para a UI/SO respirar

        if (cpu)
        {
            for (int i = 0; i < cores; i++)
            {
                int seed = i;
                StartThread(() => CpuWorker(token, seed), $"Stress CPU {seed}");
            }
        }

        if (ram)
        {
            // The fraction is clamped to 0.1–0.9. With 8 GB free and the default 0.6, about 4.8 GB
            // is requested, and RamWorker rounds this down to whole 128 MB blocks, giving 38
            // blocks.
            long totalBytes = (long)(FreePhysicalMemory() * Math.Clamp(ramFraction, 0.1, 0.9));
            MemoryAllocatedBytes = totalBytes;
            StartThread(() => RamWorker(token, totalBytes), "Stress RAM");
        }
    }

    public void Stop()
    {
        if (_cts == null) return;
        _cts.Cancel();
        // Each join waits at most 1.5 s, so a busy worker can outlive Stop. _cts is already
        // disposed by then, and the worker only polls a token it copied earlier.
        foreach (var t in _threads)
        {
            try { t.Join(1500); } catch { }
        }
        _threads.Clear();
        _cts.Dispose();
        _cts = null;
        GC.Collect();
    }

    private void StartThread(ThreadStart body, string name)
    {
        var t = new Thread(body)
        {
            IsBackground = true,
            Name = name,
            Priority = ThreadPriority.BelowNormal,
        };
        _threads.Add(t);
        t.Start();
    }

    /// <summary>
    /// Loop de stress de CPU: operações de ponto flutuante (FMA, sqrt, sin) e xorshift inteiro.
    /// </summary>
    private static void CpuWorker(CancellationToken token, int seed)
    {
        double[] hot = new double[4096];
        for (int i = 0; i < hot.Length; i++)
            hot[i] = i + seed + 1;
        // The seed is scaled by a large odd constant so each thread starts xorshift from a
        // different nonzero state. A seed of 0 would keep the xorshift state at 0 forever.
        ulong rng = (ulong)(seed + 1) * 11400714819323198485UL;

        while (!token.IsCancellationRequested)
        {
            for (int k = 0; k < 64; k++)
            {
                for (int i = 0; i < hot.Length; i++)
                {
                    double x = hot[i];
                    x = Math.FusedMultiplyAdd(x, 1.0000001, 0.5);
                    x = Math.Sqrt(x * x + 1) + Math.Sin(x) * 0.001;
                    // Values above 1e12 are reset to keep x finite, so the loop never settles into
                    // infinity or NaN.
                    hot[i] = x > 1e12 ? i + 1 : x;

                    // ALU
                    rng ^= rng << 13;
                    rng ^= rng >> 7;
                    rng ^= rng << 17;
                }
            }
            // Reading rng after the loop keeps the xorshift work from being dropped as unused.
            if (rng == 0) hot[0] = 0;
        }
    }

    /// <summary>
    /// Aloca até o total pedido em blocos de 128 MB, escreve em cada posição i o valor
    /// seed XOR i (seed distinto por passagem) e verifica ao reler, contando as divergências.
    /// </summary>
    private void RamWorker(CancellationToken token, long totalBytes)
    {
        // Aloca em blocos de 128 MB.
        var blocks = new List<long[]>();
        try
        {
            long chunk = 128L * 1024 * 1024; // 128MB por bloco
            long remaining = totalBytes;
            try
            {
                while (remaining >= chunk && !token.IsCancellationRequested)
                {
                    blocks.Add(new long[chunk / sizeof(long)]);
                    remaining -= chunk;
                }
            }
            catch (OutOfMemoryException)
            {
                // já alocamos o que conseguimos; segue com esse total
            }
            // Reports what was actually allocated, which may be less than requested after
            // OutOfMemoryException or rounding. It replaces the estimate set in Start.
            MemoryAllocatedBytes = chunk * blocks.Count;

            if (blocks.Count == 0) return; // nada alocado, sem trabalho

            ulong pass = 0;
            while (!token.IsCancellationRequested)
            {
                pass++;
                // Passes use different seeds, so a cell that keeps its old value fails the check
                // on the next pass.
                long seed = (long)pass * -7046029254386353131L; // ~distinto por passagem

                // ESCRITA: seed XOR índice
                foreach (var blk in blocks)
                {
                    for (int i = 0; i < blk.Length; i++)
                        blk[i] = seed ^ i;  // varia por endereço
                    if (token.IsCancellationRequested) return;
                }

                // LEITURA + verificação
                foreach (var blk in blocks)
                {
                    long err = 0;
                    for (int i = 0; i < blk.Length; i++)
                    {
                        long expected = seed ^ i;
                        if (blk[i] != expected)
                            err++;
                    }
                    // Errors are added once per block to keep the atomic operation out of the
                    // inner loop. Only a finished pass raises _memPasses, so cancelling mid-pass
                    // does not count that pass.
                    if (err > 0) Interlocked.Add(ref _memErrors, err);
                    if (token.IsCancellationRequested) return;
                }

                Interlocked.Increment(ref _memPasses);
            }
        }
        finally
        {
            // deixa o GC livre; Stop() chama depois
            blocks.Clear();
        }
    }

    private static long FreePhysicalMemory()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT FreePhysicalMemory FROM Win32_OperatingSystem");
            foreach (ManagementObject o in s.Get())
                // retorna em kilobytes; converte para bytes
                return Convert.ToInt64(o["FreePhysicalMemory"]) * 1024;
        }
        catch { }
        // The 1 GB fallback is used when the WMI query fails or returns no rows.
        return 1L * 1024 * 1024 * 1024; // 1 GB como último recurso
    }
}
