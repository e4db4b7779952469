/*
 * Declares a contract that accepts an action and returns a task the caller can await.
 */
using System;
using System.Threading.Tasks;

namespace DraneLix.Services.UI;

public interface IUiDispatcher
{
    Task RunAsync(Action action);
}
