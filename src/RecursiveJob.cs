// Depth-first walk below Parent, calling the hooks of a recursive job; RecursiveDBJob and RecursiveFSJob supply the children.
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix
{
    abstract class RecursiveJob<T> where T : class
    {
        readonly List<T> m_path = new List<T>();

        /// <summary>
        /// The background job the walk runs in; its Cancel flag stops the walk.
        /// </summary>
        public BackgroundJob Job { get; set; }

        /// <summary>
        /// Root container of the walk; it is entered first.
        /// </summary>
        public T Parent { get; set; }

        /// <summary>
        /// Which kinds of children are walked.
        /// </summary>
        public Type[] Types { get; set; }

        /// <summary>
        /// Containers entered below Parent, outermost first; the current container is last.
        /// </summary>
        public IReadOnlyList<T> Path => m_path;

        bool Canceled => Job != null && Job.Cancel;

        public virtual bool BeginIteration() => true;
        public virtual bool EnterContainer(T entry) => true;
        public virtual void IterateChild(T entry) { }
        public virtual void LeaveContainer(T entry) { }
        public virtual void ContainerChildren(IEnumerable<T> entries) { }

        protected abstract IEnumerable<T> Children(T container);
        protected abstract bool IsContainer(T entry);

        /// <summary>
        /// Returns false when the walk did not start or was canceled.
        /// </summary>
        public bool Run()
        {
            m_path.Clear();
            if (Parent == null || !BeginIteration())
                return false;
            Walk(Parent, true);
            return !Canceled;
        }

        void Walk(T container, bool root)
        {
            if (!root)
                m_path.Add(container);
            try
            {
                if (Canceled || !EnterContainer(container))
                    return;
                T[] children = Children(container).ToArray();
                ContainerChildren(children);
                foreach (T child in children)
                {
                    if (Canceled)
                        break;
                    if (IsContainer(child))
                        Walk(child, false);
                    else
                        IterateChild(child);
                }
                LeaveContainer(container);
            }
            finally
            {
                if (!root)
                    m_path.RemoveAt(m_path.Count - 1);
            }
        }
    }
}
