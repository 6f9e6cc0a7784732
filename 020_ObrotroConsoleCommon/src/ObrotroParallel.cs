/*
 * Runs an action over each item of a sequence on thread-pool threads, with a semaphore capping how
 * many run at once, and blocks until all of them finish. ForEach, Invoke and For validate their
 * input and then route to InternalForEach. InternalForEach gathers exceptions from the enumeration
 * and from the workers, and throws them together once the work has drained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Runs operations in parallel on the thread pool, in the manner of the
    /// Task Parallel Library's Parallel methods.
    /// </summary>
    public static class ObrotroParallel
    {
        public static void ForEach<TIn>(IEnumerable<TIn> items, Action<TIn> operation)
        {
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }

            // A limit of 0 tells InternalForEach to use the thread pool's maximum worker count.
            InternalForEach(items, operation, 0);
        }

        public static void ForEach<TIn>(IEnumerable<TIn> items, Action<TIn> operation, int maxSimultaneous)
        {
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }

            if (maxSimultaneous < 1)
            {
                throw new ArgumentException("maxSimultaneous must be 1 or greater");
            }

            InternalForEach(items, operation, maxSimultaneous);
        }

        public static void Invoke(params Action[] actions)
        {
            if (actions == null)
            {
                throw new ArgumentNullException("actions");
            }

            // Each action becomes an item; a null element throws inside a worker and is reported
            // in the aggregate exception.
            ObrotroParallel.ForEach(
                actions,
                x => x());
        }

        public static void Invoke(int maxSimultaneous, params Action[] actions)
        {
            if (actions == null)
            {
                throw new ArgumentNullException("actions");
            }

            ObrotroParallel.ForEach(
                actions,
                x => x(), 
                maxSimultaneous);
        }

        public static void For(int fromInclusive, int toExclusive, Action<int> operation)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }

            // An empty or reversed range runs nothing; for example, For(3, 3, op) returns at once.
            if (fromInclusive >= toExclusive)
            {
                return;
            }

            // Range takes a count, so For(2, 5, op) yields 2, 3 and 4.
            InternalForEach(Enumerable.Range(fromInclusive, toExclusive - fromInclusive), operation, 0);
        }

        private static void InternalForEach<TIn>(IEnumerable<TIn> items, Action<TIn> operation, int maxSimultaneous)
        {
            if (maxSimultaneous < 1)
            {
                int threadsAvailable;
                int ignored;

                // The completion-port count is not used; only the worker-thread maximum sets the
                // limit.
                ThreadPool.GetMaxThreads(out threadsAvailable, out ignored);
                maxSimultaneous = threadsAvailable;
            }

            IList<Exception> exceptions = new List<Exception>();
            object exceptionLock = new object();

            // Start out with the max threads available to us, and wait for one of those threads
            // to become available whenever we scheduke a task
            using (Semaphore sem = new Semaphore(maxSimultaneous, maxSimultaneous))
            {
                try
                {
                    foreach (var item in items)
                    {
                        // Each queued closure captures this local, which holds the item for that
                        // iteration.
                        TIn currentItem = item;
                        // Blocks while maxSimultaneous items are running; for example, with a
                        // limit of 2 and five items, the third waits until one of the first two
                        // releases.
                        sem.WaitOne(); // Wait for a free thread

                        ThreadPool.QueueUserWorkItem(
                            arg =>
                                {
                                    try
                                    {
                                        operation(currentItem);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Workers add to the shared list under this lock because
                                        // several may fail at the same time.
                                        lock (exceptionLock)
                                        {
                                            exceptions.Add(ex);
                                        }
                                    }
                                    finally
                                    {
                                        try
                                        {
                                            // Release sits in finally so that a throwing operation
                                            // still frees its slot; without it the waits below
                                            // would block forever.
                                            sem.Release(); // We're done, tell anyone who was waiting for a free thread that it is available now
                                        }
                                        catch (Exception ex)
                                        {
                                            lock (exceptionLock)
                                            {
                                                exceptions.Add(ex);
                                            }
                                        }
                                    }
                                });
                    }
                }
                catch (Exception ex)
                {
                    // An exception from enumerating items stops queuing, but the finally still
                    // waits for the items already queued.
                    lock (exceptionLock)
                    {
                        exceptions.Add(ex);
                    }
                }
                finally
                {
                    // We've enqueued all the actions.  Wait for all of them to finish.  We wait for maxSimultaneous
                    // semaphores as that is the maximum number of threads we could possibly have active at the
                    // same time
                    for (int i = 0; i < maxSimultaneous; i++)
                    {
                        // Taking all maxSimultaneous permits succeeds only after every queued
                        // worker has released its permit, so this is the join point.
                        sem.WaitOne();
                    }
                }
            }

            if (exceptions.Count > 0)
            {
                // Thrown only after all work has ended, so no worker is still running when the
                // caller handles it.
                throw new ObrotroAggregateException("One or more parallel operations failed", exceptions);
            }
        }
    }
}
