/*
 * Wraps the generated gRPC app client so callers get plain .NET results for profile, service
 * config, feedback and license operations. The default constructor opens a named pipe channel
 * called WireSockApp on the local machine. Each unary call gets a deadline 20 seconds after it
 * starts and the shared cancellation token, so Cancel or Dispose aborts calls in flight and makes
 * later calls fail. The profile calls, SetConfig and the feedback build, send and status calls
 * throw an Exception carrying the server message on a nonzero status; the license calls return the
 * status unchecked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using WireSock.Core.External.GrpcDotNetNamedPipes;
using WireSockGrpcAPI;
using WireSockGrpcApp = WireSockGrpcAPI.WireSockGrpcApp;

namespace SollaTia.ZaltaVan
{
    // Always connects to the service's named pipe server
    public class WireSockRpcAppClient : IDisposable
    {
        /// <summary>
        /// Generated stub that every method calls through; it is set once, in a constructor.
        /// </summary>
        private readonly WireSockGrpcApp.WireSockGrpcAppClient _grpcClient;
        private const string ChannelName = "WireSockApp";
        /// <summary>
        /// Seconds added to DateTime.UtcNow per call, so a call started at time t must finish by t
        /// plus 20 seconds.
        /// </summary>
        private const int RpcTimeoutSec = 20;
        /// <summary>
        /// Read and written only under _disposeLock; once it is true, Cancel does nothing and
        /// Dispose returns early.
        /// </summary>
        private bool _disposed;
        private readonly System.Threading.Lock _disposeLock = new System.Threading.Lock();
        /// <summary>
        /// One source shared by all token-bound calls; a cancelled source never resets, so after
        /// Cancel those calls on this instance keep failing and a new client is needed.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cancellationToken = new System.Threading.CancellationTokenSource();

        public WireSockRpcAppClient()
        {
            var channel = new NamedPipeChannel(".", ChannelName);
            _grpcClient = new WireSockGrpcApp.WireSockGrpcAppClient(channel);
        }

        /// <summary>
        /// Uses the given stub as it is, without opening a pipe channel.
        /// </summary>
        public WireSockRpcAppClient(WireSockGrpcApp.WireSockGrpcAppClient grpcClient)
        {
            _grpcClient = grpcClient;
        }

        /// <summary>
        /// Takes the same lock as Dispose and checks _disposed, so the source is never cancelled
        /// after it has been disposed; calling this twice has no further effect.
        /// </summary>
        public void Cancel()
        {
            using (_disposeLock.EnterScope())
            {
                if (!_disposed)
                {
                    try
                    {
                        _cancellationToken.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Ignore if already disposed
                    }
                }
            }
        }

        public List<string> GetProfileList()
        {
            var response = _grpcClient.RpcGetProfileList(new Empty(), deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            // Status 0 means success; any other value becomes an Exception with the server's
            // message.
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
            // Copies the repeated field into a new List, so the caller can sort or change it, as
            // Load does.
            return response.List.ToList();
        }

        public string GetProfile(string profileName)
        {
            var request = new RpcGetProfileRequest { Profile = profileName };
            var response = _grpcClient.RpcGetProfile(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
            return response.ProfileBody;
        }

        public int SetProfile(string profileName, string profileBody)
        {
            var request = new RpcSetProfileRequest { Profile = profileName, ProfileBody = profileBody };
            var response = _grpcClient.RpcSetProfile(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
            // This is 0 whenever it is reached, because a nonzero status threw above; the other
            // status-returning profile and feedback methods behave the same way.
            return response.Status;
        }

        public int RemoveProfile(string profileName)
        {
            var request = new RpcRemoveProfileRequest { Profile = profileName };
            var response = _grpcClient.RpcRemoveProfile(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
            return response.Status;
        }

        public int DuplicateProfile(string profileName)
        {
            var request = new RpcDuplicateProfileRequest { Profile = profileName };
            var response = _grpcClient.RpcDuplicateProfile(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
            return response.Status;
        }

        public int ImportProfile(string profileName, string profileBody)
        {
            var request = new RpcImportProfileRequest
            {
                Profile = profileName,
                ProfileBody = profileBody
            };
            var response = _grpcClient.RpcImportProfile(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
            return response.Status;
        }

        public string ExportProfile(string profileName)
        {
            // The export RPC reuses RpcGetProfileRequest as its request type.
            var request = new RpcGetProfileRequest { Profile = profileName };
            var response = _grpcClient.RpcExportProfile(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
            return response.ProfileBody;
        }

        public int RenameProfile(string profileName, string newName)
        {
            var request = new RpcRenameProfileRequest { Profile = profileName, NewName = newName };
            var response = _grpcClient.RpcRenameProfile(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
            return response.Status;
        }

        public WireSockGrpcAPI.RpcProtoServiceConfig GetConfig()
        {
            // The config reply is returned as it is, with no status check.
            return _grpcClient.RpcGetServiceConfig(new Empty(), deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
        }

        public void SetConfig(WireSockGrpcAPI.RpcProtoServiceConfig config, double rpcTimeoutSec = -1)
        {
            // Zero or negative values, including the default -1, fall back to 20 seconds; for
            // example 45 gives a 45-second deadline, and fractions such as 2.5 are allowed.
            if (rpcTimeoutSec <= 0)
            {
                rpcTimeoutSec = RpcTimeoutSec;
            }
            var response = _grpcClient.RpcSetServiceConfig(config, deadline: DateTime.UtcNow.AddSeconds(rpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
        }

        public void FeedbackStart()
        {
            // The reply is discarded, so only transport failures, deadline expiry or cancellation
            // surface, as RpcException.
            _grpcClient.RpcFeedbackStart(new Empty(), deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
        }

        public int FeedbackBuild(bool includeLogs, bool includeDumps, string strAppDataDirectory, string strTempDirectory)
        {
            var request = new RpcFeedbackBuildRequest
            {
                IncludeLogs = includeLogs,
                IncludeDumps = includeDumps,
                AppDataDirectory = strAppDataDirectory,
                AppTempDirectory = strTempDirectory
            };
            var response = _grpcClient.RpcFeedbackBuild(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
            return response.Status;
        }

        public int FeedbackSend(string name, string email, string message, bool includeAttachment)
        {
            var request = new RpcFeedbackSendRequest()
            {
                Name = name,
                Email = email,
                Message = message,
                IncludeAttachment = includeAttachment,
            };
            var response = _grpcClient.RpcFeedbackSend(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
            return response.Status;
        }

        /// <summary>
        /// On success, progress, finished, canceled and file size are written through the ref
        /// parameter so the caller's variable sees them; on a nonzero status the method throws
        /// before changing any field.
        /// </summary>
        public int FeedbackGetStatus(ref FeedbackOperationStatus feedbackStatus)
        {
            var response = _grpcClient.RpcFeedbackGetStatus(new Empty(), deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            if (response.Status != 0)
            {
                throw new Exception(response.Message);
            }
            feedbackStatus.Progress = response.Progress;
            feedbackStatus.IsFinished = response.Finished;
            feedbackStatus.IsCanceled = response.Canceled;
            feedbackStatus.FileSize = response.FileSize;
            return response.Status;
        }

        public void FeedbackFinish()
        {
            _grpcClient.RpcFeedbackFinish(new Empty(), deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
        }

        public void FeedbackCancel()
        {
            _grpcClient.RpcFeedbackCancel(new Empty(), deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
        }

        /// <summary>
        /// Streams the feedback file into filePath. This call has no deadline and ignores the
        /// shared token, so only the caller's token can stop it.
        /// </summary>
        public void FeedbackDownloadFile(string filePath, IProgress<int> progress, CancellationToken cancellationToken = default)
        {
            using var call = _grpcClient.RpcFeedbackDownload(new Empty());
            if (call == null)
            {
                // When no call object comes back, the method returns before creating the file.
                return;
            }
            int currentProgress = 0;
            // File.Create overwrites any existing file at filePath.
            using var fs = File.Create(filePath);
            // Each MoveNext blocks until a chunk arrives. The loop ends when the stream ends or
            // when the caller's token is found cancelled, which is checked after each read.
            while (call.ResponseStream.MoveNext().Result && cancellationToken.IsCancellationRequested == false)
            {
                var data = call.ResponseStream.Current;
                if (data.Size > 0)
                {
                    // The write is waited on with the caller's token, so cancelling during a write
                    // throws OperationCanceledException.
                    fs.WriteAsync(data.Data.Memory, cancellationToken).AsTask().Wait(cancellationToken);
                }
                // Progress is the running byte total: chunks of 4096, 4096 and 1000 bytes report
                // 4096, 8192 and 9192, and an empty chunk reports the same total again.
                currentProgress += data.Size;
                progress?.Report(currentProgress);
            }
        }
        public RpcLicenseListResponse GetLicenses()
        {
            return _grpcClient.RpcGetLicenses(new Empty(), deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
        }

        /// <summary>
        /// The license calls return the reply status without throwing, so callers must check for 0
        /// themselves.
        /// </summary>
        public int AddLicense(string encodedLicense)
        {
            var request = new RpcAddLicenseRequest
            {
                EncodedLicense = encodedLicense
            };
            var response = _grpcClient.RpcAddLicense(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            return response.Status;
        }

        public int RemoveLicense(string encodedLicense)
        {
            var request = new RpcRemoveLicenseRequest
            {
                EncodedLicense = encodedLicense
            };
            var response = _grpcClient.RpcRemoveLicense(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            return response.Status;
        }

        /// <summary>
        /// Calls the same RPC as RemoveLicense but identifies the license by id instead of by its
        /// encoded text.
        /// </summary>
        public int RemoveLicenseById(string licenseId)
        {
            var request = new RpcRemoveLicenseRequest
            {
                LicenseId = licenseId
            };
            var response = _grpcClient.RpcRemoveLicense(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            return response.Status;
        }

        public int SetActiveLicense(string licenseId)
        {
            var request = new RpcSetActiveLicenseRequest
            {
                LicenseId = licenseId
            };
            var response = _grpcClient.RpcSetActiveLicense(request, deadline: DateTime.UtcNow.AddSeconds(RpcTimeoutSec), cancellationToken: _cancellationToken.Token);
            return response.Status;
        }

        public void Dispose()
        {
            using (_disposeLock.EnterScope())
            {
                if (_disposed)
                {
                    return;
                }

                // The flag is set before cancelling, so a Cancel waiting on the lock sees it and
                // skips; a second Dispose returns at the check above.
                _disposed = true;
                try
                {
                    _cancellationToken?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // Ignore if already disposed
                }
                // After this, any method that reads _cancellationToken.Token throws
                // ObjectDisposedException.
                _cancellationToken?.Dispose();
                GC.SuppressFinalize(this);
            }
        }
    }
}
