/*
 * Two benchmark depths; Quick is the zero value and so the default.
 */
namespace Valnetec.Core.Models;

public enum DeepBenchmarkMode
{
    Quick,
    Deep
}
