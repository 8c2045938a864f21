using System;

namespace Alsaren.vCloud.Common.FIS
{
    /// <summary>
    /// 终端(V1)功能的标记接口, 终端通过 IDisposable 释放功能
    /// </summary>
    public interface IFeature : IDisposable
    {
    }

    /// <summary>
    /// 终端(V2)功能的标记接口, 终端通过 IDisposable 释放功能
    /// </summary>
    public interface IFeatureV2 : IDisposable
    {
    }
}
