// Stands in for the maker's CDN: DraneNixClient-any-N.zip, made by publishing the client from this
// repository with SimVersion N baked in. One publish runs at a time; each version is made once a run.
using System.Diagnostics;
using System.IO.Compression;

namespace GarmetraStandIn
{
    public class ClientBuilds
    {
        private readonly string _repo;
        private readonly string _dir;
        private readonly ILogger _logger;
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly Dictionary<int, Task<string>> _zips = new();
        private Process _running;

        public ClientBuilds(string repo, string dir, ILogger logger)
        {
            _repo = repo;
            _dir = dir;
            _logger = logger;
        }

        /// <summary>
        /// The zip's path once published; a failed publish is tried again on the next call.
        /// </summary>
        public Task<string> GetZipAsync(int version)
        {
            lock (_zips)
            {
                if (!_zips.TryGetValue(version, out var task) || task.IsFaulted)
                {
                    _zips[version] = task = PublishAsync(version);
                }
                return task;
            }
        }

        public List<int> Published()
        {
            lock (_zips)
            {
                return _zips.Where(x => x.Value.IsCompletedSuccessfully).Select(x => x.Key).OrderBy(x => x).ToList();
            }
        }

        /// <summary>
        /// Ends a publish in progress, so that none outlives the server.
        /// </summary>
        public void Stop()
        {
            try
            {
                _running?.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private async Task<string> PublishAsync(int version)
        {
            await _gate.WaitAsync();
            try
            {
                var folder = Path.Combine(_dir, version.ToString());
                var output = Path.Combine(folder, "DraneNixClient");
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                _logger.LogInformation("Publishing the client as version {Version}", version);
                var info = new ProcessStartInfo("dotnet")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                // Its own artifacts folder keeps this build apart from the developers' bin and obj.
                foreach (var arg in new[] { "publish", Path.Combine(_repo, "src", "garmetra.csproj"), "-c", "Release",
                    $"-p:SimVersion={version}", "-o", output, "--artifacts-path", Path.Combine(_dir, "build"),
                    "-nodeReuse:false", "-p:UseSharedCompilation=false", "-nologo", "-v:q" })
                {
                    info.ArgumentList.Add(arg);
                }
                using var process = Process.Start(info);
                _running = process;
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"Publishing version {version} failed: {await stdout}{await stderr}");
                }
                var zip = Path.Combine(folder, $"DraneNixClient-any-{version}.zip");
                ZipFile.CreateFromDirectory(output, zip, CompressionLevel.Optimal, true);
                _logger.LogInformation("Published version {Version}", version);
                return zip;
            }
            catch (Exception ex)
            {
                _logger.LogError("{Message}", ex.Message);
                throw;
            }
            finally
            {
                _running = null;
                _gate.Release();
            }
        }
    }
}
