// Stand-in for Xamarin.Forms (Core): Element tree (parents, logical children, BindingContext inheritance,
// dynamic resources, name scopes, effects), NavigableElement and INavigation.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>Something that holds a ResourceDictionary (VisualElement, Application).</summary>
    internal interface IResourcesProvider
    {
        bool IsResourcesCreated { get; }
        ResourceDictionary Resources { get; set; }
    }

    public abstract class Element : BindableObject
    {
        Element m_Parent;
        readonly List<Element> m_LogicalChildren = new List<Element>();
        ObservableCollection<Effect> m_Effects;

        public static readonly BindableProperty AutomationIdProperty = BindableProperty.Create(nameof(AutomationId), typeof(string), typeof(Element), null);
        public static readonly BindableProperty ClassIdProperty = BindableProperty.Create(nameof(ClassId), typeof(string), typeof(Element), null);

        protected Element() { }

        public string AutomationId
        {
            get => (string)GetValue(AutomationIdProperty);
            set => SetValue(AutomationIdProperty, value);
        }

        public string ClassId
        {
            get => (string)GetValue(ClassIdProperty);
            set => SetValue(ClassIdProperty, value);
        }

        string m_StyleId;
        public string StyleId
        {
            get => m_StyleId;
            set
            {
                if (m_StyleId == value) return;
                OnPropertyChanging();
                m_StyleId = value;
                OnPropertyChanged();
            }
        }

        public Guid Id { get; } = Guid.NewGuid();

        public Element Parent
        {
            get => m_Parent;
            set
            {
                if (m_Parent == value) return;
                OnPropertyChanging();
                m_Parent = value;
                if (value != null)
                    SetInheritedBindingContext(this, value.BindingContext);
                ApplyDynamicResourcesDeep();
                OnParentSet();
                OnPropertyChanged();
            }
        }

        /// <summary>Elements held by this element (layout children, Content, cell view ...).</summary>
        public IReadOnlyList<Element> LogicalChildren => m_LogicalChildren;

        public IList<Effect> Effects
        {
            get
            {
                if (m_Effects == null)
                {
                    m_Effects = new ObservableCollection<Effect>();
                    m_Effects.CollectionChanged += OnEffectsChanged;
                }
                return m_Effects;
            }
        }

        void OnEffectsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (Effect effect in e.OldItems)
                {
                    effect.SendDetached();
                    effect.Element = null;
                }
            if (e.NewItems != null)
                foreach (Effect effect in e.NewItems)
                    effect.Element = this;
            EffectsChangedHook?.Invoke(this);
        }

        /// <summary>The platform's hook: the element's Effects changed (it attaches new effects, detaches removed ones).</summary>
        internal static Action<Element> EffectsChangedHook;

        public event EventHandler<ElementEventArgs> ChildAdded;
        public event EventHandler<ElementEventArgs> ChildRemoved;
        public event EventHandler<ElementEventArgs> DescendantAdded;
        public event EventHandler<ElementEventArgs> DescendantRemoved;

        /// <summary>Adds a child to the logical tree and makes this its parent.</summary>
        protected internal void AddLogicalChild(Element child, int index = -1)
        {
            if (child == null) return;
            if (child.m_Parent != null && child.m_Parent != this)
                child.m_Parent.RemoveLogicalChild(child);
            if (!m_LogicalChildren.Contains(child))
                m_LogicalChildren.Insert(index < 0 || index > m_LogicalChildren.Count ? m_LogicalChildren.Count : index, child);
            child.Parent = this;
            OnChildAdded(child);
        }

        protected internal void RemoveLogicalChild(Element child)
        {
            if (child == null) return;
            if (!m_LogicalChildren.Remove(child)) return;
            if (child.m_Parent == this)
                child.Parent = null;
            OnChildRemoved(child);
        }

        protected virtual void OnChildAdded(Element child)
        {
            ChildAdded?.Invoke(this, new ElementEventArgs(child));
            for (Element e = this; e != null; e = e.m_Parent)
                e.DescendantAdded?.Invoke(e, new ElementEventArgs(child));
        }

        protected virtual void OnChildRemoved(Element child)
        {
            ChildRemoved?.Invoke(this, new ElementEventArgs(child));
            for (Element e = this; e != null; e = e.m_Parent)
                e.DescendantRemoved?.Invoke(e, new ElementEventArgs(child));
        }

        protected virtual void OnParentSet() { }

        internal override void OnBindingContextSet(object value)
        {
            foreach (Element child in m_LogicalChildren.ToArray())
                SetInheritedBindingContext(child, value);
        }

        #region Resources
        /// <summary>Looks a key up in this element's resources, its parents' and then the application's.</summary>
        internal bool TryGetResource(string key, out object value)
        {
            for (Element e = this; e != null; e = e.m_Parent)
            {
                if (e is IResourcesProvider rp && rp.IsResourcesCreated && rp.Resources.TryGetValue(key, out value))
                    return true;
            }
            Application app = Application.Current;
            if (app != null && ((IResourcesProvider)app).IsResourcesCreated && app.Resources.TryGetValue(key, out value))
                return true;
            value = null;
            return false;
        }

        public void SetDynamicResource(BindableProperty property, string key)
        {
            SetDynamicResourceKey(property, key);
            if (TryGetResource(key, out object value))
                SetValueCore(property, value, false);
        }

        /// <summary>Re-reads dynamic resources of this element and its descendants (after a parent or dictionary change).</summary>
        internal void ApplyDynamicResourcesDeep()
        {
            foreach (KeyValuePair<BindableProperty, string> kv in new List<KeyValuePair<BindableProperty, string>>(DynamicResources))
                if (TryGetResource(kv.Value, out object value))
                    SetValueCore(kv.Key, value, false);
            foreach (Element child in m_LogicalChildren.ToArray())
                child.ApplyDynamicResourcesDeep();
        }
        #endregion

        #region Name scope
        public object FindByName(string name)
        {
            INameScope scope = GetNameScope();
            // With no name scope on this element or any ancestor, this stub returns null, whereas
            // Xamarin.Forms throws InvalidOperationException.
            return scope?.FindByName(name);
        }

        internal INameScope GetNameScope()
        {
            for (Element e = this; e != null; e = e.m_Parent)
            {
                INameScope scope = NameScope.GetNameScope(e);
                if (scope != null) return scope;
            }
            return null;
        }
        #endregion
    }

    public class ElementEventArgs : EventArgs
    {
        public ElementEventArgs(Element element) { Element = element; }
        public Element Element { get; }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            object o = element.FindByName(name);
            // A found object of another type gives default(T) in this stub, whereas Xamarin.Forms
            // casts it and throws InvalidCastException.
            return o is T t ? t : default(T);
        }
    }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task PushModalAsync(Page page);
        Task<Page> PopModalAsync();
    }

    /// <summary>Plain page stacks; a Launcher can watch them through Pushed/Popped.</summary>
    public class NavigationStackImpl : INavigation
    {
        readonly List<Page> m_Stack = new List<Page>();
        readonly List<Page> m_Modal = new List<Page>();

        public static event Action<Page> Pushed;
        public static event Action<Page> Popped;

        public IReadOnlyList<Page> NavigationStack => m_Stack;
        public IReadOnlyList<Page> ModalStack => m_Modal;

        public Task PushAsync(Page page) => PushAsync(page, true);

        /// <summary>
        /// The animated flag is ignored and the returned task is already complete, whereas
        /// Xamarin.Forms plays the platform's page transition when animated is true.
        /// </summary>
        public Task PushAsync(Page page, bool animated)
        {
            m_Stack.Add(page);
            Pushed?.Invoke(page);
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync()
        {
            if (m_Stack.Count == 0) return Task.FromResult<Page>(null);
            Page page = m_Stack[m_Stack.Count - 1];
            m_Stack.RemoveAt(m_Stack.Count - 1);
            Popped?.Invoke(page);
            return Task.FromResult(page);
        }

        public Task PushModalAsync(Page page)
        {
            m_Modal.Add(page);
            Pushed?.Invoke(page);
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync()
        {
            if (m_Modal.Count == 0) return Task.FromResult<Page>(null);
            Page page = m_Modal[m_Modal.Count - 1];
            m_Modal.RemoveAt(m_Modal.Count - 1);
            Popped?.Invoke(page);
            return Task.FromResult(page);
        }
    }

    public class NavigableElement : Element
    {
        INavigation m_Navigation;

        public INavigation Navigation
        {
            get
            {
                if (m_Navigation != null) return m_Navigation;
                for (Element e = Parent; e != null; e = e.Parent)
                    if (e is NavigableElement ne && ne.m_Navigation != null) return ne.m_Navigation;
                return m_Navigation = new NavigationStackImpl();
            }
            internal set => m_Navigation = value;
        }

        protected override void OnParentSet() { base.OnParentSet(); }
    }

    /// <summary>An effect attached to an element; the platform (or a Launcher) calls SendAttached/SendDetached.</summary>
    public abstract class Effect
    {
        internal Effect() { }

        public Element Element { get; internal set; }
        public bool IsAttached { get; private set; }
        public string ResolveId { get; internal set; }

        protected abstract void OnAttached();
        protected abstract void OnDetached();

        public void SendAttached()
        {
            if (IsAttached) return;
            OnAttached();
            IsAttached = true;
        }

        public void SendDetached()
        {
            if (!IsAttached) return;
            OnDetached();
            IsAttached = false;
        }

        /// <summary>Resolves an effect id registered with ExportEffect (filled in by the platform).</summary>
        public static Func<string, Effect> Resolver { get; set; }

        public static Effect Resolve(string name) => Resolver?.Invoke(name) ?? new NullEffect(name);

        sealed class NullEffect : Effect
        {
            public NullEffect(string name) { ResolveId = name; }
            protected override void OnAttached() { }
            protected override void OnDetached() { }
        }
    }

    public class RoutingEffect : Effect
    {
        protected RoutingEffect(string effectId)
        {
            // This stub stores only the id and never resolves an inner effect, so attaching does
            // nothing; Xamarin.Forms resolves the platform effect for effectId in this constructor
            // and passes attach and detach on to it.
            ResolveId = effectId;
        }

        protected override void OnAttached() { }
        protected override void OnDetached() { }
    }
}
