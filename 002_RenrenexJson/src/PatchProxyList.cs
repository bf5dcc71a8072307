using System;
using System.Collections.Generic;
using System.Linq;

namespace Renrenex.Json
{
    /// <summary>
    /// A List&lt;T&gt; where T is an interface but the runtime types are proxies.
    /// The CLR casts items on access: this[0] returns TItem which fails if the
    /// runtime type is a sibling proxy (e.g. RoleProxy vs DepartmentRoleProxy).
    /// Declare as PatchProxyList&lt;TItem, TProxy&gt; with TProxy : TItem.
    /// </summary>
    public class PatchProxyList<TItem, TProxy> : List<TItem> where TProxy : TItem
    {
        private readonly Func<TItem, TItem> _wrapIfNeeded;

        public PatchProxyList(IEnumerable<TItem> source, Func<TItem, TItem> wrapIfNeeded) : base(source)
        {
            _wrapIfNeeded = wrapIfNeeded;
        }

        /// <summary>
        /// These members hide List&lt;T&gt;'s own, so code calling through List&lt;TItem&gt; or
        /// IList&lt;TItem&gt; skips the wrapping.
        /// </summary>
        public new TItem this[int index]
        {
            get => base[index];
            set => base[index] = _wrapIfNeeded(value);
        }

        public new void Add(TItem item) => base.Add(_wrapIfNeeded(item));
        public new void Insert(int index, TItem item) => base.Insert(index, _wrapIfNeeded(item));
        public new void AddRange(IEnumerable<TItem> items) => base.AddRange(items.Select(_wrapIfNeeded));
    }
}
