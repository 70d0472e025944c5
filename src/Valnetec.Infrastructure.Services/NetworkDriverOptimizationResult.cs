/*
 * Immutable outcome of a network driver optimization: a success flag and a detail message.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Infrastructure.Services;

public sealed record NetworkDriverOptimizationResult(bool Succeeded, string Detail);
