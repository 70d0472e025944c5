/*
 * Enums for local error analysis: where the input text came from, which area an error belongs to,
 * what evidence backed it, how far guidance may act, how well a rule is known, and its risk.
 */
namespace Valnetec.Core.Models;

public enum ErrorAnalysisInputOrigin { ManualText, LocalScreenshotOcr }
public enum ErrorDomain { Unknown, WindowsUpdate, Installation, Storage, ApplicationRuntime, DirectX, Graphics, Driver, Hardware, BlueScreen, Device }
public enum ErrorEvidenceKind { UserSuppliedErrorCode, ErrorName, LibraryName, EventLogSource, PnpProblemCode, VolumeFreePercent, EventId }
/// <summary>
/// ManualGuidanceOnly is the zero value, so an unset action means guidance only.
/// </summary>
public enum ErrorGuidanceAction { ManualGuidanceOnly, ReadOnlyCheck, ApprovedReversibleAction }
/// <summary>
/// ExampleNotValidated is the zero value and so the default.
/// </summary>
public enum ErrorKnowledgeStatus { ExampleNotValidated, Reviewed, Tested }
public enum ErrorRiskLevel { Low, Medium, High }
