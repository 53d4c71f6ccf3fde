using UnityEngine;

namespace VContainerFramework.Framework
{
}
