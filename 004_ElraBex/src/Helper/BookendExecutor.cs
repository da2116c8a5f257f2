using System;

namespace ElraBex.Helper;

/// <summary> This class executes a preAction in the constructor and a postAction in the Dispose method of a using operation.
///           Example:
///             using var be = new BookendExecutor(preAction: () => {Console.WriteLine("Hello World!");},
///                                                postAction: () => { Console.WriteLine("Goodbye World!");});
/// </summary>
public sealed class BookendExecutor : IDisposable
{
    private readonly Action? _postAction;

    /// <summary>
    /// Initialize the class with a pre-using action and a post-using action
    /// </summary>
    /// <param name="preAction"> Action to perform when you create the object</param>
    /// <param name="postAction"> Action to perform when you Dispose the object</param>
    public BookendExecutor(Action? preAction = null, Action? postAction = null)
    {
        _postAction = postAction;
        // The pre-action runs inside the constructor. If it throws, no object exists and the
        // post-action never runs.
        preAction?.Invoke();
    }

    public void Dispose()
    {
        // Calling Dispose a second time runs the post-action again.
        _postAction?.Invoke();
    }
}
