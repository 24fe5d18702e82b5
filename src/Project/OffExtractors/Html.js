return function (element) { return element.outerHTML; };
