/*
 * Pairs a layer id with its enabled-values string, stored in AppConfig.LayerClasses.
 */
namespace BelreTo
{
    public sealed class LayerClassSetting
    {
        public string LayerId;
        public string EnabledValues;
    }
}
