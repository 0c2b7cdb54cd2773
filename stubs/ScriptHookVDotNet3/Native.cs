// Plain stand-in for the game's script hook (ScriptHookVDotNet3), written from the calls in src/:
// the natives that the mod calls, each doing its part to the stand-in world. Any other hash throws.
using System;
using GTA.Math;

namespace GTA.Native
{
    /// <summary>
    /// Values are declaration order, not the game's native hashes that ScriptHookVDotNet's Hash
    /// holds, so they mean something only to this stub.
    /// </summary>
    public enum Hash : ulong
    {
        ADD_BLIP_FOR_ENTITY,
        APPLY_FORCE_TO_ENTITY,
        ATTACH_ENTITY_TO_ENTITY,
        CLEAR_PED_TASKS_IMMEDIATELY,
        DETACH_ENTITY,
        FREEZE_ENTITY_POSITION,
        GET_GROUND_Z_FOR_3D_COORD,
        GET_HEADING_FROM_VECTOR_2D,
        IS_ENTITY_ATTACHED,
        SET_BLIP_ALPHA,
        SET_BLIP_SCALE,
        SET_BLIP_SHOW_CONE,
        SET_BLIP_SPRITE,
        SET_ENTITY_DYNAMIC,
        SET_PED_COMBAT_ABILITY,
        SET_PED_COMBAT_ATTRIBUTES,
        SET_PED_COMBAT_MOVEMENT,
        SET_PED_COMBAT_RANGE,
        SET_PED_MOVEMENT_CLIPSET,
        SET_PED_TO_RAGDOLL,
        SHAKE_GAMEPLAY_CAM,
        TASK_GO_STRAIGHT_TO_COORD,
        TASK_LOOK_AT_COORD
    }

    public sealed class InputArgument
    {
        internal readonly object Value;

        private InputArgument(object value)
        {
            Value = value;
        }

        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static unsafe implicit operator InputArgument(void* value) => new InputArgument(new IntPtr(value));
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Invoke(hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            return (T)Invoke(hash, arguments);
        }

        private static unsafe object Invoke(Hash hash, InputArgument[] arguments)
        {
            Host.OnScriptThread();
            Func<int, int> integer = index => Convert.ToInt32(arguments[index].Value);
            Func<int, float> number = index => Convert.ToSingle(arguments[index].Value);
            Func<int, Vector3> vector = index => new Vector3(number(index), number(index + 1), number(index + 2));
            Func<int, Entity> entityAt = index => World.Entities.Find(found => found.Handle.Equals(arguments[index].Value));
            Entity entity = entityAt(0);
            Blip blip = World.Blips.Find(found => found.Handle.Equals(arguments[0].Value));
            switch (hash)
            {
                case Hash.ADD_BLIP_FOR_ENTITY:
                    Blip added = new Blip(entity);
                    World.Blips.Add(added);
                    return added;
                case Hash.SET_BLIP_SPRITE:
                    blip.Sprite = integer(1);
                    return null;
                case Hash.SET_BLIP_ALPHA:
                    blip.Alpha = integer(1);
                    return null;
                case Hash.SET_BLIP_SCALE:
                    blip.Scale = number(1);
                    return null;
                case Hash.SET_BLIP_SHOW_CONE:
                    blip.ShowCone = (bool)arguments[1].Value;
                    return null;
                case Hash.GET_HEADING_FROM_VECTOR_2D:
                    return World.HeadingOf(number(0), number(1));
                // The ground is always reported found at Z 0, wherever the point is, whereas the
                // game can fail to find ground and return false.
                case Hash.GET_GROUND_Z_FOR_3D_COORD:
                    *(float*)((IntPtr)arguments[3].Value).ToPointer() = 0f;
                    return true;
                case Hash.ATTACH_ENTITY_TO_ENTITY:
                    entity.AttachedTo = entityAt(1);
                    entity.AttachOffset = vector(3);
                    return null;
                case Hash.DETACH_ENTITY:
                    entity.AttachedTo = null;
                    return null;
                case Hash.IS_ENTITY_ATTACHED:
                    return entity.AttachedTo != null;
                case Hash.SET_ENTITY_DYNAMIC:
                    ((Prop)entity).Dynamic = (bool)arguments[1].Value;
                    return null;
                case Hash.FREEZE_ENTITY_POSITION:
                    ((Prop)entity).Frozen = (bool)arguments[1].Value;
                    return null;
                case Hash.APPLY_FORCE_TO_ENTITY:
                    entity.Velocity += vector(2);
                    return null;
                case Hash.SET_PED_TO_RAGDOLL:
                    ((Ped)entity).RagdollMilliseconds = integer(1);
                    return null;
                case Hash.TASK_GO_STRAIGHT_TO_COORD:
                    // Speed 1 walks, 2 runs.
                    bool run = number(4) >= 2f;
                    ((Ped)entity).Task.Set((run ? "run" : "walk") + " straight to " + vector(1), vector(1), run ? 5f : 1.5f);
                    return null;
                case Hash.TASK_LOOK_AT_COORD:
                    ((Ped)entity).Task.SetLook(" looking at " + vector(1));
                    return null;
                case Hash.CLEAR_PED_TASKS_IMMEDIATELY:
                    ((Ped)entity).Task.ClearAllImmediately();
                    return null;
                // These combat and clipset natives have no effect in this stub.
                case Hash.SET_PED_COMBAT_ABILITY:
                case Hash.SET_PED_COMBAT_ATTRIBUTES:
                case Hash.SET_PED_COMBAT_MOVEMENT:
                case Hash.SET_PED_COMBAT_RANGE:
                case Hash.SET_PED_MOVEMENT_CLIPSET:
                    return null;
                case Hash.SHAKE_GAMEPLAY_CAM:
                    Console.WriteLine("[shake] " + arguments[0].Value + " " + number(1));
                    return null;
                default:
                    throw new NotSupportedException("The stand-in has no native " + hash);
            }
        }
    }
}
