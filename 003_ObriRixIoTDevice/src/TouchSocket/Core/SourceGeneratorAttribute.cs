using System.CodeDom.Compiler;

namespace TouchSocket.Core
{
    /// <summary>
    /// 此特性会生成一个容器类，类名是{程序集名}+Container
    /// <para>作用：整个程序集除被<see cref="BaseInjectAttribute"/>派生特性修饰类型，其他类型注册到IOC容器</para>
    /// </summary>
    [GeneratedCode("TouchSocket.SourceGenerator", "3.0.20.0")]
    internal class GeneratorContainerAttribute : System.Attribute
    {
    }

    /// <summary>
    /// 依赖注入基特性
    /// </summary>
    [GeneratedCode("TouchSocket.SourceGenerator", "3.0.20.0")]
    internal class BaseInjectAttribute : System.Attribute
    {
        /// <summary>
        /// 指定类型注入，当此值设置为null时，同<see cref="System.Type.BaseType"/>。
        /// </summary>
        public System.Type FromType { get; set; }

        /// <summary>
        /// 具体类型
        /// </summary>
        public System.Type ToType { get; set; }

        /// <summary>
        /// 键值
        /// </summary>
        public string Key { get; set; }
    }

    /// <summary>
    /// 单例服务注入特性
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true)]
    [GeneratedCode("TouchSocket.SourceGenerator", "3.0.20.0")]
    internal class AutoInjectForSingletonAttribute : BaseInjectAttribute
    {
    }

    /// <summary>
    /// 瞬时服务注入
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true)]
    [GeneratedCode("TouchSocket.SourceGenerator", "3.0.20.0")]
    internal class AutoInjectForTransientAttribute : BaseInjectAttribute
    {
    }

    /// <summary>
    /// 单例类型注入
    /// </summary>
    /// <remarks>
    /// <para>实例化：<see cref="AddSingletonInjectAttribute(Type, Type, string)"/></para>
    /// <para>实例化：<see cref="AddSingletonInjectAttribute(Type)"/></para>
    /// <para>实例化：<see cref="AddSingletonInjectAttribute(Type,Type)"/></para>
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    [GeneratedCode("TouchSocket.SourceGenerator", "3.0.20.0")]
    internal class AddSingletonInjectAttribute : BaseInjectAttribute
    {
        /// <summary>
        /// Attribute构造函数
        /// </summary>
        /// <param name="fromType">基类类型，如果为空时，则使用<see cref="BaseInjectAttribute.ToType"/>.<see cref="System.Type.BaseType"/></param>
        /// <param name="toType">具体类型。</param>
        /// <param name="key"></param>
        public AddSingletonInjectAttribute(System.Type fromType, System.Type toType, string key)
        {
            this.FromType = fromType;
            this.ToType = toType;
            this.Key = key;
        }

        /// <summary>
        /// Attribute构造函数
        /// </summary>
        /// <param name="type"></param>
        public AddSingletonInjectAttribute(System.Type type) : this(type, type, default)
        {
        }

        /// <summary>
        /// Attribute构造函数
        /// </summary>
        /// <param name="fromType"></param>
        /// <param name="toType"></param>
        public AddSingletonInjectAttribute(System.Type fromType, System.Type toType) : this(fromType, toType, default)
        {
        }
    }

    /// <summary>
    /// 瞬时类型注入
    /// </summary>
    /// <remarks>
    /// <para>实例化：<see cref="AddTransientInjectAttribute(Type, Type, string)"/></para>
    /// <para>实例化：<see cref="AddTransientInjectAttribute(Type)"/></para>
    /// <para>实例化：<see cref="AddTransientInjectAttribute(Type,Type)"/></para>
    /// </remarks>
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    [GeneratedCode("TouchSocket.SourceGenerator", "3.0.20.0")]
    internal class AddTransientInjectAttribute : BaseInjectAttribute
    {
        /// <summary>
        /// Attribute构造函数
        /// </summary>
        /// <param name="fromType">基类类型，如果为空时，则使用<see cref="BaseInjectAttribute.ToType"/>.<see cref="System.Type.BaseType"/></param>
        /// <param name="toType">具体类型。</param>
        /// <param name="key"></param>
        public AddTransientInjectAttribute(System.Type fromType, System.Type toType, string key)
        {
            this.FromType = fromType;
            this.ToType = toType;
            this.Key = key;
        }

        /// <summary>
        /// Attribute构造函数
        /// </summary>
        /// <param name="type"></param>
        public AddTransientInjectAttribute(System.Type type) : this(type, type, default)
        {
        }

        /// <summary>
        /// Attribute构造函数
        /// </summary>
        /// <param name="fromType"></param>
        /// <param name="toType"></param>
        public AddTransientInjectAttribute(System.Type fromType, System.Type toType) : this(fromType, toType, default)
        {
        }
    }

    /// <summary>
    /// 快速序列化特性
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    internal class FastSerializableAttribute : Attribute
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="type"></param>
        public FastSerializableAttribute(Type type) : this(type, TypeMode.Self)
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="type"></param>
        /// <param name="typeMode"></param>
        public FastSerializableAttribute(Type type, TypeMode typeMode)
        {
            this.Type = type;
            this.TypeMode = typeMode;
        }

        /// <summary>
        /// 类型
        /// </summary>
        public Type Type { get; }

        /// <summary>
        /// 类型模式。
        /// </summary>
        public TypeMode TypeMode { get; }
    }


    /// <summary>
    /// 一个包绑定特性。
    /// <para>使用此特性会生成一个包构造函数，继承自此类的所有<see cref="PackageMemberAttribute"/>都会被作为序列化或反序列化格式。</para>
    /// <para>格式化时<see cref="PackageMemberAttribute.Index"/>代表编码和解码顺序。</para>
    /// <para>继承使用此特性的类必须为partial</para>
    /// <para>此特性必须全局唯一。</para>
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct)]
    [GeneratedCode("TouchSocket.SourceGenerator", "3.0.20.0")]
    internal class GeneratorPackageAttribute : System.Attribute
    {
    }

    /// <summary>
    /// 包绑定特性。
    /// <para>使用<see cref="GeneratorPackageAttribute"/>时可用，代表包的成员。</para>
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field)]
    [GeneratedCode("TouchSocket.SourceGenerator", "3.0.20.0")]
    internal class PackageMemberAttribute : System.Attribute
    {
        /// <summary>
        /// 序列化与反序列化行为。
        /// </summary>
        public PackageBehavior Behavior { get; set; }

        /// <summary>
        /// 依次编解码顺序
        /// </summary>
        public int Index { get; set; } = 0;

        /// <summary>
        /// 指定转换器。
        /// </summary>
        public Type Converter { get; set; }
    }

    /// <summary>
    /// 标记方法，并生成一个静态类，用于处理插件的不同接口的方法实现。
    /// <para>允许进行插件热配置。</para>
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Method)]
    [System.Obsolete("此特性已被弃用，请直接使用接口实现插件，支持AOT", true)]
    [GeneratedCode("TouchSocket.Core.SourceGenerator, Version=3.0.20.0, Culture=neutral, PublicKeyToken=null", "3.0.20.0")]
    internal class GeneratorPluginAttribute : Attribute
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public GeneratorPluginAttribute(Type pluginType)
        {
            this.PluginType = pluginType;
        }

        /// <summary>
        /// 插件类型
        /// </summary>
        public Type PluginType { get; }
    }
}
