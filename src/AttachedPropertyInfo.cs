/*
 * Describes a WPF attached property for COM clients by finding, through reflection, the public
 * static getter and setter that the property's owner type declares for it. The constructor runs
 * the getter search before the setter search, because the setter is matched against the element
 * type that the getter search records. The accessors then expose the owner type, the property name
 * and type, the methods found, and the target element type. A property without a matching setter
 * reports itself read-only, and a second class wraps a list of these objects for indexed COM
 * access.
 */
namespace RalneRex.TestComplete15.Hook
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Threading;
    using System.ComponentModel;

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("3AF2626F-42DD-4AEE-B011-D8EB6211B5D4")]
    public class AttachedPropertyInfo
    {
        /// <summary>
        /// The owner's static Get method for this property, or null when no method with one
        /// DependencyObject-compatible parameter exists.
        /// </summary>
        private MethodInfo _getMethod;
        private MethodInfo _setMethod;
        /// <summary>
        /// The getter's parameter type, which is the kind of element the property is applied to. It
        /// is null when no getter was found.
        /// </summary>
        private Type _typeToApply;
        private DependencyPropertyDescriptor _descriptor;

        public string GetOwnerTypeName()
        {
            return _descriptor.DependencyProperty.OwnerType.Name;
        }
        
        public Type GetOwnerType()
        {
            return _descriptor.DependencyProperty.OwnerType;
        }

        public string GetName()
        {
            return _descriptor.DependencyProperty.Name;
        }

        public MethodInfo GetGetMethod()
        {
            return _getMethod;
        }

        public MethodInfo GetSetMethod()
        {
            return _setMethod;
        }

        /// <summary>
        /// Scans only public static methods declared on the owner type itself, so inherited ones
        /// are skipped. For a property named Foo it looks for GetFoo taking one parameter of
        /// DependencyObject or a derived type, and records that parameter type as the type to
        /// apply.
        /// </summary>
        private void DetectGetMethodAndTypeToApply()
        {
            // getter is teh method with name "Get+PropertyName" 
            // and only one parameter, of DependencyObject type
            BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly;
            string getName = "Get" + _descriptor.DependencyProperty.Name;
            foreach (MethodInfo mi in _descriptor.DependencyProperty.OwnerType.GetMethods(flags))
            {
                if (mi.Name.Equals(getName))
                {
                    ParameterInfo[] parameters = mi.GetParameters();
                    if (parameters != null && parameters.Length == 1)
                    {
                        // parameter type must be DependencyObject (or inherited from)
                        Type paramType = parameters[0].ParameterType;
                        if (typeof(System.Windows.DependencyObject) == paramType ||
                            typeof(System.Windows.DependencyObject).IsAssignableFrom(paramType))
                        {
                            _getMethod = mi;
                            _typeToApply = paramType;
                            // The first match wins, so if several overloads qualify, the one
                            // chosen depends on the order GetMethods returns them in.
                            return;
                        }
                    }

                }
            }

            // Clearing both fields on failure also makes DetectSetMethod find nothing, since it
            // compares against a null expected type.
            _getMethod = null;
            _typeToApply = null;
        }

        /// <summary>
        /// Both parameter types must match exactly, and overloads for other element types are
        /// skipped. Example: with GetFoo(UIElement) and an int property, only SetFoo(UIElement,
        /// int) is accepted, while SetFoo(DependencyObject, int) and SetFoo(UIElement, object) are
        /// rejected.
        /// </summary>
        private void DetectSetMethod(Type expectedTypeToApply)
        {
            // setter is the method with name "Set+PropertyName"
            // with two params. First of them must be DependencyObject (or side from), and second is of type of the property itself.
            // If attached properties are overloaded (i.e. differrent for differrent controls) we must determine, that is the setter for our type
            BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly;
            string setName = "Set" + _descriptor.DependencyProperty.Name;
            foreach (MethodInfo mi in _descriptor.DependencyProperty.OwnerType.GetMethods(flags))
            {
                if (mi.Name.Equals(setName))
                {
                    ParameterInfo[] parameters = mi.GetParameters();
                    if (parameters.Length == 2)
                    {
                        // parameter types must be as described above
                        Type paramType1 = parameters[0].ParameterType;
                        Type paramType2 = parameters[1].ParameterType;
                        if (typeof(System.Windows.DependencyObject) == paramType1 ||
                             typeof(System.Windows.DependencyObject).IsAssignableFrom(paramType1))
                        {
                            // When no getter was found, expectedTypeToApply is null and never
                            // equals a parameter type, so the setter stays null.
                            if (GetPropertyType() == paramType2 && expectedTypeToApply == paramType1)
                            {
                                _setMethod = mi;
                                return;
                            }
                        }
                    }
                }
            }
            _setMethod = null;
        }

        public Type GetPropertyType()
        {
            return _descriptor.DependencyProperty.PropertyType;
        }

        public Type GetTypeToApply()
        {
            return _typeToApply;
        }

        /// <summary>
        /// Also true whenever no getter was found, because the setter search depends on the
        /// getter's parameter type.
        /// </summary>
        public bool IsReadOnly()
        {
            return _setMethod == null;
        }

        /// <summary>
        /// The order matters: DetectSetMethod reads the _typeToApply value that
        /// DetectGetMethodAndTypeToApply has just set.
        /// </summary>
        internal AttachedPropertyInfo(DependencyPropertyDescriptor descriptor)
        {
            _descriptor = descriptor;
            DetectGetMethodAndTypeToApply();
            DetectSetMethod(_typeToApply);
        }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("A2CFA070-4C5E-4A46-BA22-3CF69C84656F")]
    public class AttachedPropertyInfoList
    {
        private IList<AttachedPropertyInfo> _list;

        public int GetCount()
        {
            return _list.Count;
        }

        public AttachedPropertyInfo GetItem(int index)
        {
            // No bounds check is done here; the index goes straight to the list's indexer.
            return _list[index];
        }

        internal AttachedPropertyInfoList(IList<AttachedPropertyInfo> list)
        {
            _list = list;
        }
    }

}
