namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 依赖注入标记接口：DefaultAutofacModuleRegister 按此接口扫描并注册实现类
    /// </summary>
    public interface IDependInject
    {
    }
}
