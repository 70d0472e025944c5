/*
 * Bundles a read-only list of WerLocalDumpSetting entries with a CollectorStatus, as one immutable
 * value.
 */
using Valnetec.Core.Models;

namespace Valnetec.Infrastructure.Services;

public sealed record LocalDumpRegistryReadResult(
    IReadOnlyList<WerLocalDumpSetting> Settings,
    CollectorStatus Collector);
