/*
 * Contract for one asynchronous localization setup step that returns no value.
 */
using System.Threading.Tasks;

namespace DraneLix.Services.Bootstrap;

public interface ILanguageSetuper
{
    Task SetupLocalization();
}
