/*
 * Builds an instance method at run time in a dynamic assembly, then uses it to judge a line read
 * from the console. The method scrambles a string in two passes and compares the result with a
 * given int array. The first pass XORs each char with its right neighbour in place. The second
 * pass walks the chars from the end and stores sums of neighbouring pairs into a 32-slot buffer in
 * reverse order. Main rejects input that is not 32 chars long or lacks the "DH{" prefix or "}"
 * suffix before invoking the method.
 */
using System;
using System.Reflection.Emit;
using System.Reflection;

namespace calvirel
{
    class Program
    {
        static void Main(string[] args)
        {
            // Expected buffer contents for the whole 32-character input; it is passed to the
            // emitted method as its second argument and read only at indices below the input
            // length.
            int[] targetdata = new int[] {
                0x94, 0x1b, 0x0e, 0x1b, 0x22, 0x19, 0x0a, 0x1e, 0x30, 0x21, 0x17, 0x0f, 0x13, 0x2b, 0x2e, 0x1e, 0x17, 0x0f, 0x13, 0x2b, 0x21,
                0x22, 0x3c, 0x36, 0x31, 0x2f, 0x2a, 0x2a, 0x33, 0x50, 0x3f, 0x89
            };
            AssemblyName assemblyName = new AssemblyName(".");
            // Run-only access: the assembly lives in memory and is never saved.
            AssemblyBuilder assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            ModuleBuilder module = assemblyBuilder.DefineDynamicModule(".");

            TypeBuilder classTB = module.DefineType(".");
            // The method is not static, so argument 0 is the instance, 1 the string and 2 the int
            // array; that is why the IL loads with Ldarg_1 and Ldarg_2 and why Main needs an
            // instance to invoke it.
            var method = classTB.DefineMethod(".", MethodAttributes.Public, typeof(bool), new Type[] { typeof(string), typeof(int[]) });
            ILGenerator ilgen = method.GetILGenerator();

            LocalBuilder local_chars = ilgen.DeclareLocal(typeof(char[]));
            LocalBuilder local_buffer = ilgen.DeclareLocal(typeof(int[]));
            // Declaration order fixes the local slots: 0 chars, 1 buffer, 2 holds the length
            // (local_len), 3 is i, 4 is j, 5 the match count, 6 the compare index.
            LocalBuilder local_len = ilgen.DeclareLocal(typeof(int));
            LocalBuilder local_i = ilgen.DeclareLocal(typeof(int));
            LocalBuilder local_j = ilgen.DeclareLocal(typeof(int));
            LocalBuilder local_count = ilgen.DeclareLocal(typeof(int));
            LocalBuilder local_index = ilgen.DeclareLocal(typeof(int));

            // Each loop is laid out as body first and condition after; control enters at the
            // condition label, so a loop whose test fails at once runs no body.
            var xor_condition = ilgen.DefineLabel();
            var xor_body = ilgen.DefineLabel();
            var sum_body = ilgen.DefineLabel();
            var buffer_check = ilgen.DefineLabel();
            var buffer_checkend = ilgen.DefineLabel();

            //char[] chars = s.ToCharArray();
            ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.Emit(OpCodes.Callvirt, typeof(String).GetMethod("ToCharArray", new Type[] { }));
            ilgen.Emit(OpCodes.Stloc_0);

            //int[] buffer = new int[32];
            ilgen.Emit(OpCodes.Ldc_I4_S, 0x20);
            ilgen.Emit(OpCodes.Newarr, typeof(int));
            ilgen.Emit(OpCodes.Stloc_1);

            //int len = s.Length;
            ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.Emit(OpCodes.Callvirt, typeof(String).GetMethod("get_Length"));
            ilgen.Emit(OpCodes.Stloc_2);

            //for(int i=0; i<len-1; ++i) {
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Stloc_3);
            // Jumping straight to the test means an input of length 0 or 1 skips the XOR pass,
            // since i = 0 is not below len - 1.
            ilgen.Emit(OpCodes.Br, xor_condition);

            ilgen.MarkLabel(xor_body);

            //chars[i] ^= chars[i + 1];
            ilgen.Emit(OpCodes.Ldloc_0);
            ilgen.Emit(OpCodes.Ldloc_3);
            // Takes the element's address and duplicates it, so one address serves both for
            // reading the old value and for the store at the end of the step.
            ilgen.Emit(OpCodes.Ldelema, typeof(char));
            ilgen.Emit(OpCodes.Dup);
            ilgen.Emit(OpCodes.Ldind_U2);
            ilgen.Emit(OpCodes.Ldloc_0);
            ilgen.Emit(OpCodes.Ldloc_3);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Add);
            ilgen.Emit(OpCodes.Ldelem_U2);
            ilgen.Emit(OpCodes.Xor);
            // Narrows the XOR result back to 16 bits for the char store.
            ilgen.Emit(OpCodes.Conv_U2);
            ilgen.Emit(OpCodes.Stind_I2);
            //}
            ilgen.Emit(OpCodes.Ldloc_3);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Add);
            ilgen.Emit(OpCodes.Stloc_3);

            // i rises, so chars[i + 1] is still the original char when read; after the pass
            // chars[k] is orig[k] ^ orig[k + 1] for k below len - 1, and the last char is left
            // unchanged.
            ilgen.MarkLabel(xor_condition);
            ilgen.Emit(OpCodes.Ldloc_3);
            ilgen.Emit(OpCodes.Ldloc_2);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Sub);
            ilgen.Emit(OpCodes.Blt, xor_body);

            //j = len - 1;
            ilgen.Emit(OpCodes.Ldloc_2);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Sub);
            ilgen.Emit(OpCodes.Stloc_S, 4);

            var forLoop = ilgen.DefineLabel();
            var forLoopCompare = ilgen.DefineLabel();
            ilgen.Emit(OpCodes.Br, forLoop);

            // Works on the XORed chars. For len 32: j = 31 writes buffer[0] = chars[31] +
            // chars[30]; j = 1 writes buffer[30] = chars[1] + chars[0]; j = 0 writes buffer[31] =
            // chars[0] + chars[31], because (0 - 1) & 31 is 31, wrapping to the last char.
            ilgen.MarkLabel(sum_body);
            // buffer[(len - j - 1) & 31] = chars[j] + chars[(j - 1) & 31];
            ilgen.Emit(OpCodes.Ldloc_1);
            ilgen.Emit(OpCodes.Ldloc_2);
            ilgen.Emit(OpCodes.Ldloc_S, 4);
            ilgen.Emit(OpCodes.Sub);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Sub);
            // Masking with 31 keeps the buffer index in 0..31; for len 32 it changes nothing,
            // since len - j - 1 already lies in that range.
            ilgen.Emit(OpCodes.Ldc_I4_S, 0x1F);
            ilgen.Emit(OpCodes.And);
            ilgen.Emit(OpCodes.Ldloc_0);
            ilgen.Emit(OpCodes.Ldloc_S, 4);
            ilgen.Emit(OpCodes.Ldelem_U2);
            ilgen.Emit(OpCodes.Ldloc_0);
            ilgen.Emit(OpCodes.Ldloc_S, 4);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Sub);
            ilgen.Emit(OpCodes.Ldc_I4_S, 0x1F);
            ilgen.Emit(OpCodes.And);
            ilgen.Emit(OpCodes.Ldelem_U2);
            ilgen.Emit(OpCodes.Add);
            ilgen.Emit(OpCodes.Stelem_I4);
            //for (j = len - 1; j >= 0; --j) {
            ilgen.Emit(OpCodes.Ldloc_S, 4);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Sub);
            ilgen.Emit(OpCodes.Stloc_S, 4);

            ilgen.MarkLabel(forLoop);
            ilgen.Emit(OpCodes.Ldloc_S, 4);
            ilgen.Emit(OpCodes.Ldc_I4_0);
            // Signed compare, so the loop stops once j drops to -1; for len 0, j starts at -1 and
            // no step runs.
            ilgen.Emit(OpCodes.Bge, sum_body);
            //} // end inerloop

            // int matches = 0;
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Stloc_S, 5);
            //for (int i = 0; i < len; ++i) {
            ilgen.Emit(OpCodes.Ldc_I4_S, 0x0);
            ilgen.Emit(OpCodes.Stloc_S, 6);
            ilgen.Emit(OpCodes.Br, forLoopCompare);

            // Counts positions where buffer and the expected array agree; a mismatch only skips
            // the increment, so the whole range is always scanned.
            ilgen.MarkLabel(buffer_check);

            //if (targetdata[i] == buffer[i])
            ilgen.Emit(OpCodes.Ldloc_1);
            ilgen.Emit(OpCodes.Ldloc_S, 6);
            ilgen.Emit(OpCodes.Ldelem_I4);
            ilgen.Emit(OpCodes.Ldarg_2);
            ilgen.Emit(OpCodes.Ldloc_S, 6);
            ilgen.Emit(OpCodes.Ldelem_I4);
            // Bne_Un branches past the increment when the two ints differ.
            ilgen.Emit(OpCodes.Bne_Un, buffer_checkend);
            //matches += 1;
            ilgen.Emit(OpCodes.Ldloc_S, 5);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Add);
            ilgen.Emit(OpCodes.Stloc_S, 5);

            ilgen.MarkLabel(buffer_checkend);
            ilgen.Emit(OpCodes.Ldloc_S, 6);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Add);
            ilgen.Emit(OpCodes.Stloc_S, 6);

            ilgen.MarkLabel(forLoopCompare);
            ilgen.Emit(OpCodes.Ldloc_S, 6);
            ilgen.Emit(OpCodes.Ldloc_2);
            // The bound is len, not 32: the scan reads buffer and the expected array up to index
            // len - 1, which Main keeps at 31.
            ilgen.Emit(OpCodes.Blt, buffer_check);
            //}

            // return matches == len;
            ilgen.Emit(OpCodes.Ldloc_S, 5);
            ilgen.Emit(OpCodes.Ldloc_2);
            // Ceq pushes 1 or 0, which Ret hands back as the bool result; it is 1 only when every
            // scanned slot matched.
            ilgen.Emit(OpCodes.Ceq);

            ilgen.Emit(OpCodes.Ret);

            // The type must be created before it can be instantiated and its method looked up.
            classTB.CreateType();

            Object obj = Activator.CreateInstance(classTB);
            // The emitted method is public, so GetMethod finds it by its name ".".
            MethodInfo mi = obj.GetType().GetMethod(".");
            Console.Write("flag: ");
            var str = Console.ReadLine();
            // ReadLine gives null when standard input ends with no line; that is refused too.
            // The length and the "DH{" ... "}" checks run before the emitted routine, whose
            // indexing depends on exactly 32 characters.
            if (str == null || str.Length != 32)
            {
                Console.WriteLine("wrong :(");
                return;
            }
            else if (!str.StartsWith("DH{"))
            {
                Console.WriteLine("wrong :(");
                return;
            }
            else if (!str.EndsWith("}"))
            {
                Console.WriteLine("wrong :(");
                return;
            }

            // The emitted routine gets the raw input and the expected array; it returns true only
            // when all 32 buffer slots match.
            var ret = (bool)mi.Invoke(obj, new object[] { str, targetdata });
            if (ret)
                Console.WriteLine("correct! :)");
            else
                Console.WriteLine("wrong :(");

            return;
        }
    }
}
