// Stand-in of PowerPoint's object model (type ComObject: the late binding every PowerPoint object offers through IDispatch).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class ComObject : DynamicObject
    {
        internal Dictionary<string, object> Props = new Dictionary<string, object>();
        internal object Owner;
        // A ShapeRange's format objects read from the first shape's and write to every shape's.
        internal List<ComObject> Peers;

        protected T Get<T>(T dflt = default, [CallerMemberName] string name = null)
        {
            // Where the shapes differ, PowerPoint reports a mixed value such as msoTriStateMixed,
            // but this stub returns the first shape's value instead.
            if (Peers != null)
            {
                var pi = Peers[0].GetType().GetProperty(name);
                return pi != null ? (T)pi.GetValue(Peers[0]) : Peers[0].Get(dflt, name);
            }
            return Props.TryGetValue(name, out var v) ? (T)v : dflt;
        }

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            if (Peers == null) { Props[name] = value; return; }
            foreach (var p in Peers)
            {
                var pi = p.GetType().GetProperty(name);
                if (pi != null && pi.CanWrite) pi.SetValue(p, value); else p.Set(value, name);
            }
        }

        protected T Part<T>([CallerMemberName] string name = null) where T : ComObject, new()
        {
            if (Peers != null) return new T { Peers = Peers.Select(p => (ComObject)p.GetType().GetProperty(name).GetValue(p)).ToList() };
            if (!Props.TryGetValue(name, out var v)) Props[name] = v = new T { Owner = this };
            return (T)v;
        }

        internal void CopyPropsFrom(ComObject src)
        {
            Props = new Dictionary<string, object>();
            foreach (var kv in src.Props)
            {
                if (kv.Value is ComObject c) Props[kv.Key] = Copy(c);
                else if (kv.Value is IList list && !(list is Array))
                {
                    var copy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var x in list) copy.Add(x is ComObject c2 ? Copy(c2) : x);
                    Props[kv.Key] = copy;
                }
                else Props[kv.Key] = kv.Value;
            }
        }

        ComObject Copy(ComObject c)
        {
            var copy = (ComObject)Activator.CreateInstance(c.GetType(), true);
            copy.Owner = this;
            copy.CopyPropsFrom(c);
            return copy;
        }

        // Through IDispatch an enum value comes back as its number.
        public override DynamicMetaObject GetMetaObject(Expression parameter) => new NumberEnums(base.GetMetaObject(parameter));

        internal static object Unenum(object v) => v is Enum ? (object)Convert.ToInt32(v) : v;

        sealed class NumberEnums : DynamicMetaObject
        {
            readonly DynamicMetaObject inner;

            internal NumberEnums(DynamicMetaObject inner) : base(inner.Expression, inner.Restrictions, inner.Value) { this.inner = inner; }

            static DynamicMetaObject Numbers(DynamicMetaObject r) => r.Expression.Type == typeof(void) ? r
                : new DynamicMetaObject(Expression.Call(typeof(ComObject).GetMethod(nameof(Unenum), BindingFlags.NonPublic | BindingFlags.Static), Expression.Convert(r.Expression, typeof(object))), r.Restrictions);

            public override DynamicMetaObject BindGetMember(GetMemberBinder binder) => Numbers(inner.BindGetMember(binder));
            public override DynamicMetaObject BindInvokeMember(InvokeMemberBinder binder, DynamicMetaObject[] args) => Numbers(inner.BindInvokeMember(binder, args));
            public override DynamicMetaObject BindGetIndex(GetIndexBinder binder, DynamicMetaObject[] indexes) => Numbers(inner.BindGetIndex(binder, indexes));
            public override DynamicMetaObject BindSetMember(SetMemberBinder binder, DynamicMetaObject value) => inner.BindSetMember(binder, value);
            public override DynamicMetaObject BindSetIndex(SetIndexBinder binder, DynamicMetaObject[] indexes, DynamicMetaObject value) => inner.BindSetIndex(binder, indexes, value);
            public override DynamicMetaObject BindConvert(ConvertBinder binder) => inner.BindConvert(binder);
            public override DynamicMetaObject BindBinaryOperation(BinaryOperationBinder binder, DynamicMetaObject arg) => inner.BindBinaryOperation(binder, arg);
            public override DynamicMetaObject BindUnaryOperation(UnaryOperationBinder binder) => inner.BindUnaryOperation(binder);
            public override DynamicMetaObject BindInvoke(InvokeBinder binder, DynamicMetaObject[] args) => inner.BindInvoke(binder, args);
            public override IEnumerable<string> GetDynamicMemberNames() => inner.GetDynamicMemberNames();
        }

        // IDispatch coerces arguments to the member's parameter types and fills optional ones.
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            var p = GetType().GetProperty(binder.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p == null || !p.CanWrite) return false;
            p.SetValue(this, Coerce(value, p.PropertyType));
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            var names = binder.CallInfo.ArgumentNames;
            foreach (var m in GetType().GetMethods().Where(m => string.Equals(m.Name, binder.Name, StringComparison.OrdinalIgnoreCase)))
            {
                var ps = m.GetParameters();
                if (!TryBind(ps, args, names, out var call)) continue;
                result = m.Invoke(this, call);
                return true;
            }
            return false;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            result = null;
            var p = Indexer();
            if (p == null || !TryBind(p.GetIndexParameters(), indexes, new string[0], out var call)) return false;
            result = p.GetValue(this, call);
            return true;
        }

        public override bool TrySetIndex(SetIndexBinder binder, object[] indexes, object value)
        {
            var p = Indexer();
            if (p == null || !p.CanWrite || !TryBind(p.GetIndexParameters(), indexes, new string[0], out var call)) return false;
            p.SetValue(this, Coerce(value, p.PropertyType), call);
            return true;
        }

        PropertyInfo Indexer() => GetType().GetProperties().FirstOrDefault(x => x.GetIndexParameters().Length > 0);

        static bool TryBind(ParameterInfo[] ps, object[] args, IList<string> names, out object[] call)
        {
            call = new object[ps.Length];
            if (args.Length > ps.Length) return false;
            int positional = args.Length - names.Count;
            var given = new bool[ps.Length];
            for (int i = 0; i < args.Length; i++)
            {
                int k = i < positional ? i : Array.FindIndex(ps, p => string.Equals(p.Name, names[i - positional], StringComparison.OrdinalIgnoreCase));
                if (k < 0) return false;
                try { call[k] = Coerce(args[i], ps[k].ParameterType); } catch { return false; }
                given[k] = true;
            }
            for (int k = 0; k < ps.Length; k++)
            {
                if (given[k]) continue;
                if (!ps[k].IsOptional) return false;
                call[k] = ps[k].DefaultValue;
            }
            return true;
        }

        internal static object Coerce(object v, Type t)
        {
            if (v == null || v == Type.Missing || t.IsInstanceOfType(v)) return v;
            if (v is bool b) v = b ? -1 : 0;
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt32(v));
            return Convert.ChangeType(v, t);
        }
    }
}
