namespace VContainerFramework.Framework.SceneSpatial {}
