/*
 * Holds small rule records that pair WPF types with an include flag, a visual parent type, or a
 * templated-parent type and object name. A rule built from a type name resolves the type through
 * WPFServices_Internal.FindType. TCTreeRule matches a type together with its subclasses.
 */
namespace RalneRex.TestComplete15.Hook
{
    using System;
    using System.Windows;

    internal struct TCTreeCorrectionPositiveRule
    {
        public Type _objectType;
        public Type _templatedParentType;
        public Type _highestTemplatedParentType;
        public string _objectName;

        public TCTreeCorrectionPositiveRule(Type objectType, Type templatedParentType, Type highestTemplatedParentType, string objectName)
        {
            _objectType = objectType;
            _templatedParentType = templatedParentType;
            _highestTemplatedParentType = highestTemplatedParentType;
            _objectName = objectName;
        }
    }

    internal struct TCTreeCorrectionNegativeRule
    {
        public Type _objectType;
        public Type _visualParentType;

        public TCTreeCorrectionNegativeRule(Type objectType, Type visualParentType)
        {
            _objectType = objectType;
            _visualParentType = visualParentType;
        }
        
        public TCTreeCorrectionNegativeRule(string objectTypeName, Type visualParentType)
        {
            // The object type is looked up by name once, when the rule is constructed.
            _objectType = WPFServices_Internal.FindType(objectTypeName);
            _visualParentType = visualParentType;
        }
    }

    internal struct TCTreeRule
    {
        private Type _type;
        private string _typeName;
        public bool _include;

        public TCTreeRule(Type type, bool include)
        {
            _type = type;
            _typeName = null;
            _include = include;
        }


        public TCTreeRule(string typeName, bool include)
        {
            _typeName = typeName;
            _type = WPFServices_Internal.FindType(typeName);
            _include = include;
        }

        /// <summary>
        /// Returns false while the type is unresolved. A rule for Control matches Control itself
        /// and any class derived from it, but IsSubclassOf does not match interfaces.
        /// </summary>
        public bool IsAppropriateType(Type testedType)
        {
            return ( ( _type != null ) && 
                ( (testedType.IsSubclassOf(_type)) || ( testedType == _type ) ) );
        }

        /// <summary>
        /// Retries name resolution for a rule whose type was not found at construction. Because
        /// this is a struct, it must be called on the stored rule, not on a copy, for the result to
        /// persist.
        /// </summary>
        public void CheckType()
        {
            if (_type == null)
                _type = WPFServices_Internal.FindType(_typeName);
        }
    }
}
