/*
 * Returns support information for one driver, synchronously.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IDriverAssistanceService
{
    DriverSupportResult GetSupport(DriverEntry driver);
}
