/*
 * The client-side copy of the controller's number and position variables. The CYVIREL client
 * writes every value it receives through SetNumberVariable / SetPositionVariable and removes the
 * names the controller no longer lists. Each call raises Added for a new name, Changed for a new
 * value of a known name (an equal value raises nothing) and Removed for a dropped name; the
 * events are raised after the lock is released, on the caller's thread. Number variable names are
 * kept in lower case (the controller treats them case-insensitively and lists them in lower case),
 * position variable names as received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace RobotControl.Hardware
{
    /// <summary>
    /// Number and position variables of the connected controller, by name.
    /// </summary>
    public class VariablesManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Name of the system number variable that counts good parts.</summary>
        public const string SystemVariablePartsGood = "#partsgood";
        /// <summary>Name of the system number variable that counts bad parts.</summary>
        public const string SystemVariablePartsBad = "#partsbad";

        public delegate void VariableListChange(string variableName);
        public delegate void NumberVariableChange(string variableName, double newValue);
        public delegate void PositionVariableChange(string variableName, PositionVariable newValue);

        public event NumberVariableChange NumberVariableAdded;
        public event NumberVariableChange NumberVariableChanged;
        public event VariableListChange NumberVariableRemoved;
        public event PositionVariableChange PositionVariableAdded;
        public event PositionVariableChange PositionVariableChanged;
        public event VariableListChange PositionVariableRemoved;

        private readonly object m_lock = new object();
        private readonly Dictionary<string, double> m_numberVariables = new Dictionary<string, double>();
        private readonly Dictionary<string, PositionVariable> m_positionVariables = new Dictionary<string, PositionVariable>();

        /// <summary>Names of all number variables (lower case; a snapshot).</summary>
        public IEnumerable<string> NumberVariableNames
        {
            get
            {
                lock (m_lock)
                {
                    return m_numberVariables.Keys.ToArray();
                }
            }
        }

        /// <summary>Names of all position variables (a snapshot).</summary>
        public IEnumerable<string> PositionVariableNames
        {
            get
            {
                lock (m_lock)
                {
                    return m_positionVariables.Keys.ToArray();
                }
            }
        }

        /// <summary>Value of a number variable (name in any case); KeyNotFoundException if unknown.</summary>
        public double GetNumberVariable(string name)
        {
            lock (m_lock)
            {
                if (name != null && m_numberVariables.TryGetValue(name.ToLowerInvariant(), out double value))
                {
                    return value;
                }
            }
            throw new KeyNotFoundException(string.Format("Unknown number variable \"{0}\"", name));
        }

        /// <summary>Copy of a position variable; KeyNotFoundException if unknown.</summary>
        public PositionVariable GetPositionVariable(string name)
        {
            lock (m_lock)
            {
                if (name != null && m_positionVariables.TryGetValue(name, out PositionVariable value))
                {
                    return new PositionVariable(value.GetValues());
                }
            }
            throw new KeyNotFoundException(string.Format("Unknown position variable \"{0}\"", name));
        }

        /// <summary>Adds or updates a number variable and raises Added or Changed.</summary>
        public void SetNumberVariable(string name, double value)
        {
            string key = name.ToLowerInvariant();
            bool added;
            lock (m_lock)
            {
                added = !m_numberVariables.TryGetValue(key, out double oldValue);
                if (!added && oldValue.Equals(value))
                {
                    return;
                }
                m_numberVariables[key] = value;
            }
            if (added)
            {
                log.DebugFormat("Number variable added: {0} = {1}", key, value);
                NumberVariableAdded?.Invoke(key, value);
            }
            else
            {
                NumberVariableChanged?.Invoke(key, value);
            }
        }

        /// <summary>Adds or updates a position variable (a copy is kept) and raises Added or Changed.</summary>
        public void SetPositionVariable(string name, PositionVariable value)
        {
            PositionVariable copy = new PositionVariable(value.GetValues());
            bool added;
            lock (m_lock)
            {
                added = !m_positionVariables.TryGetValue(name, out PositionVariable oldValue);
                if (!added && oldValue.Equals(copy))
                {
                    return;
                }
                m_positionVariables[name] = copy;
            }
            if (added)
            {
                log.DebugFormat("Position variable added: {0}", name);
                PositionVariableAdded?.Invoke(name, new PositionVariable(copy.GetValues()));
            }
            else
            {
                PositionVariableChanged?.Invoke(name, new PositionVariable(copy.GetValues()));
            }
        }

        /// <summary>Removes a number variable and raises Removed; unknown names are ignored.</summary>
        public void RemoveNumberVariable(string name)
        {
            string key = name.ToLowerInvariant();
            lock (m_lock)
            {
                if (!m_numberVariables.Remove(key))
                {
                    return;
                }
            }
            log.DebugFormat("Number variable removed: {0}", key);
            NumberVariableRemoved?.Invoke(key);
        }

        /// <summary>Removes a position variable and raises Removed; unknown names are ignored.</summary>
        public void RemovePositionVariable(string name)
        {
            lock (m_lock)
            {
                if (!m_positionVariables.Remove(name))
                {
                    return;
                }
            }
            log.DebugFormat("Position variable removed: {0}", name);
            PositionVariableRemoved?.Invoke(name);
        }
    }
}
