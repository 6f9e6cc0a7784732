using System;


namespace Obrotro.Fma.Sdk.EventLog
{
/// <summary>                                                                                       
/// A work item, identified by a key, whose action is invoked
/// once its fire time has been reached.
/// </summary>                                                                                      

public class TimedEventLogWorkItem
{
    /// <summary>
    /// The key identifies the item in the manager; a later item with the same key replaces this
    /// one.
    /// </summary>
    private String m_key;
    private DateTime m_fireTime;
    private  TimedEventLogWorkItemHandler m_action;

    /// <summary>
    /// Only the key is checked; a null action is stored and would fail when the item fires, which
    /// the manager catches and traces.
    /// </summary>
    public TimedEventLogWorkItem(String key, DateTime fireTime, TimedEventLogWorkItemHandler action)
    {
        if(key == null)
        {
            throw new ArgumentNullException("key");
        }
        m_key = key;
        // Compared with the manager's timer factory clock, so it must use the same time base as
        // that clock.
        m_fireTime = fireTime;
        m_action = action;
    }


    internal  String Key
    {
        get { return m_key;}
    }

    internal DateTime FireTime
    {
        get { return m_fireTime;}
    }

    internal TimedEventLogWorkItemHandler Action
    {
        get { return m_action;}
    }
}
}
