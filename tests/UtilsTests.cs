/*
 * Tests schema inference from sample JSON, including merging array items, widening and wrapping,
 * and test matching a JavaScript template against code to capture what stands in place of a
 * placeholder.
 */
using System;
using CefSharpScraper.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CefSharpScraper.UnitTests
{
    public class UtilsTests
    {
        [Fact]
        public void SchemaIsInferredFromSampleJson()
        {
            // The two tags items merge: n is a number in one and null in the other, which gives
            // number, and x, found only in the second, is added to the merged properties.
            var schema = JsonSchemaInference.InferSchema("{\"name\":\"a\",\"tags\":[{\"n\":1},{\"n\":null,\"x\":true}]}");
            Assert.Equal(JToken.Parse(@"{type:'object',properties:{
                name:{type:'string'},
                tags:{type:'array',items:{type:'object',properties:{n:{type:'number'},x:{type:'boolean'}}}}}}").ToString(),
                schema.ToString());
        }

        [Fact]
        public void ValuesThatCannotMergeWidenToString()
        {
            // A number and an object, or an array and a boolean, cannot merge into one item type,
            // so the items become string.
            Assert.Equal("{\"type\":\"array\",\"items\":{\"type\":\"string\"}}",
                JsonSchemaInference.InferSchema("[1,{\"a\":1}]").ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("{\"type\":\"array\",\"items\":{\"type\":\"string\"}}",
                JsonSchemaInference.InferSchema("[[1],true]").ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void WrappedObjectsBecomeArraysUnlessAlreadyInOne()
        {
            // With a settings object passed, the root object becomes an array of objects and the
            // nested object a becomes an array too, while c's items, already in an array, stay
            // objects.
            var schema = JsonSchemaInference.InferSchema("{\"a\":{\"b\":1},\"c\":[{\"d\":2}]}", new JsonSchemaInferenceSettings());
            Assert.Equal("array", schema["type"]);
            Assert.Equal("array", schema["items"]["properties"]["a"]["type"]);
            Assert.Equal("object", schema["items"]["properties"]["c"]["items"]["type"]);
        }

        [Fact]
        public void InvalidJsonIsReported()
        {
            Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => JsonSchemaInference.InferSchema("{\"a\":"));
        }

        [Fact]
        public void TemplateCapturesTheCodeInPlaceOfItsPlaceholder()
        {
            // The placeholder JSON matches the whole object literal in the code, and the captured
            // code keeps its original spacing; an argument list that cannot match the template
            // throws.
            var found = JsTemplateParser.Parse("f(JSON, element);", "f({\"a\": [1, 2]}, element);", "JSON");
            Assert.Equal("{\"a\": [1, 2]}", found["JSON"].Context.Code);
            Assert.Throws<Exception>(() => JsTemplateParser.Parse("f(JSON, element);", "f(1, 2, 3);", "JSON"));
        }
    }
}
