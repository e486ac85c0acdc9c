using FrameworkExtensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace IxsaLor.Session
{
    /// <summary>
    /// The session's shared variables: one per variable definition the product gives, values
    /// fetched on request, written with an ack, and followed while subscribed.
    /// </summary>
    partial class Session : ISharedVariableSource
    {
        public ObservableCollection<ISharedVariable> SharedVariables { get; } = new ObservableCollection<ISharedVariable>();

        /// <summary>
        /// Adds a shared variable for the definition. A definition equal to the known one keeps
        /// the variable; another replaces it. Types other than boolean, integer, string and
        /// timestamp have no shared variable.
        /// </summary>
        public void Define(VariableDefinition definition)
        {
            codec.AddVariableDefinition(definition);

            var known = FindSharedVariable(definition.Id);
            if (known != null)
            {
                if (known.Definition.HasSameSettingsAs(definition))
                    return;

                lock (SharedVariables)
                    SharedVariables.Remove(known);
                known.Dispose();
            }

            SharedVariable variable;
            switch (definition.Type)
            {
                case VariableTypeCode.Boolean: variable = new SharedVariable<Boolean>(definition, this); break;
                case VariableTypeCode.Integer: variable = new SharedVariable<Int64>(definition, this); break;
                case VariableTypeCode.String: variable = new SharedVariable<String>(definition, this); break;
                case VariableTypeCode.Timestamp7: variable = new SharedVariable<DateTime>(definition, this); break;

                default:
                    OnLog("Variable {0} of type {1} is not shared".Using(definition.Name, definition.Type));
                    return;
            }

            lock (SharedVariables)
                SharedVariables.Add(variable);
        }

        public ISharedVariable<T> GetSharedVariable<T>(Byte id)
        {
            return FindSharedVariable(id) as ISharedVariable<T>;
        }

        /// <summary>
        /// Asks for the values of the given variables, all readable ones when none are given, and
        /// returns once each has come. Throws TimeoutException when some do not come.
        /// </summary>
        public async Task FetchSharedVariableValuesAsync(params Byte[] variableIds)
        {
            var ids = variableIds;
            if (ids == null || ids.Length == 0)
                lock (SharedVariables)
                    ids = SharedVariables.Where(variable => !variable.Definition.IsWriteOnly).Select(variable => variable.Definition.Id).ToArray();

            // One request carries at most 255 ids.
            for (int start = 0; start < ids.Length; start += 255)
            {
                var missing = new HashSet<Byte>(ids.Skip(start).Take(255));
                var request = new VariableValuesRequestMessage { VariableIds = missing.ToArray() };

                var answer = await RequestAsync(request, message =>
                {
                    var values = message as VariableValuesMessage;
                    if (values != null)
                        lock (missing)
                            missing.ExceptWith(values.GetIds());
                    lock (missing)
                        return missing.Count == 0;
                }).ConfigureAwait(false);

                if (answer == null)
                    throw new TimeoutException("No values came for variables {0}".Using(String.Join(",", missing)));
            }
        }

        /// <summary>
        /// Turns subscription on or off for the given variables, at each variable's
        /// MinimumUpdatePeriod, and returns once the product has answered. Subscribed values then
        /// arrive as the product sends them.
        /// </summary>
        public async Task SubscribeSharedVariabesAsync(Boolean enabled, params Byte[] variableIds)
        {
            var ids = variableIds;

            // One request carries at most ten subscriptions.
            for (int start = 0; start < ids.Length; start += 10)
            {
                var request = new VariableSubscribeRequestMessage();
                foreach (var id in ids.Skip(start).Take(10))
                {
                    var variable = FindSharedVariable(id);
                    request.Requests.Add(new SubscribeRequest { Id = id, Period = enabled && variable != null ? variable.SubscriptionPeriod : (UInt16)0 });
                }

                var answer = await RequestAsync(request, message => message is VariableSubscribeResponseMessage).ConfigureAwait(false);
                if (answer == null)
                    throw new TimeoutException("The product did not answer the subscription of variables {0}".Using(String.Join(",", ids)));
            }
        }

        internal Task<Boolean> RequestSharedVariableValuesAsync(params Byte[] ids)
        {
            return SendAsync(new VariableValuesRequestMessage { VariableIds = ids });
        }

        internal Task<Boolean> SendSharedVariableValueAsync(Variable value)
        {
            return SendAsync(new VariableValuesMessage { Variables = new List<Variable> { value } });
        }

        private SharedVariable FindSharedVariable(Byte id)
        {
            lock (SharedVariables)
                return SharedVariables.OfType<SharedVariable>().FirstOrDefault(variable => variable.Id == id);
        }

        private void OnVariableValue(Variable value)
        {
            var variable = FindSharedVariable(value.Id);
            if (variable == null)
            {
                OnLog("Value for unknown variable {0}".Using(value.Id));
                return;
            }

            variable.OnGotValueFromProduct(value.Object);
        }
    }
}
