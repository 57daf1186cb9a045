/*
 * Base unit of work for CallbackManager. The constructor points the run, block and abort delegates
 * at this object's own virtual methods and makes the object its own callback data, so subclasses
 * need only override Run. The manager drops a callback once its run delegate returns true.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework;

public class Callback
{
  public Callback()
  {
    _callbackMethod = Run;
    _callbackData = this;
    _blockingMethod = Block;
    _abortMethod = Abort;
    _group = null;
    _blocking = false;
  }

  public virtual bool Run(double ticks, object callbackData, bool blocked)
  {
    return true;
  }

  public virtual bool Block(object callbackData)
  {
    // The default blocking test reports the Blocking flag, which makes the manager skip later
    // callbacks, or later members of the same group, for the current frame.
    return _blocking;
  }

  // If true, all member callbacks of the callback's group must abort
  public virtual bool Abort(object callbackData) => false;

  public PubCallbackMethod CallbackMethod
  {
    get => _callbackMethod;
    set => _callbackMethod = value;
  }

  public object CallbackData
  {
    get => _callbackData;
    set => _callbackData = value;
  }

  public PubPredicateMethod BlockingMethod
  {
    get => _blockingMethod;
    set => _blockingMethod = value;
  }
  public PubPredicateMethod AbortMethod
  {
    get => _abortMethod;
    set => _abortMethod = value;
  }

  public object Group
  {
    get => _group;
    set => _group = value;
  }

  public bool Blocking
  {
    get => _blocking;
    set => _blocking = value;
  }

  public virtual void Dispose()
  {
    _callbackMethod = null;
    _callbackData = null;
    _blockingMethod = null;
    _abortMethod = null;
    _group = null;
  }


  private PubCallbackMethod _callbackMethod;
  private object _callbackData;
  private PubPredicateMethod _blockingMethod;
  private PubPredicateMethod _abortMethod;
  private object _group;
  private bool _blocking;
}
