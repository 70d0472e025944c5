/*
 * Immutable cleanup outcome: a success flag, files and bytes deleted, and detail text.
 */
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Infrastructure.Services;

public sealed record ShaderCacheCleanResult(bool Succeeded, int FilesDeleted, long BytesDeleted, string Detail);
