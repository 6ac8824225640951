/*
 * Holds the serializable data of a studio world: a project with schema number, name, spawn point,
 * defense settings and a list of entities, and for each entity its transform, color, visibility,
 * collision, game role, motion, script and lock fields. Each new project and entity gets a fresh
 * Guid id in 32-hex-digit form, unless loaded data overwrites it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanvatix.Studio
{
    [Serializable]
    public sealed class StudioEntity
    {
        public string id = Guid.NewGuid().ToString("N");
        public string parent = "";
        public string name = "Part";
        public string kind = "Cube";
        public string asset = "";
        public Vector3 position;
        public Vector3 rotation;
        public Vector3 scale = Vector3.one;
        public Color color = new Color(.31f, .78f, .68f, 1);
        public bool visible = true;
        public bool collision = true;
        public string gameRole = "";
        public string gameValue = "ore";
        public string behavior = "None";
        public float speed = 45;
        public float amplitude = 1;
        public string script = "on start\nlog Welcome to my world\nend";
        public bool locked;
    }

    [Serializable]
    public sealed class StudioProject
    {
        public int schema = 1;
        public string id = Guid.NewGuid().ToString("N");
        public string name = "Untitled world";
        public Vector3 spawn = new Vector3(0, 2, -8);
        public List<StudioEntity> entities = new List<StudioEntity>();
        public DefenseConfig defense = new DefenseConfig();
    }
}
